using System.Buffers.Binary;
using System.Security.Cryptography;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// What a request is a login for, and the fingerprint distinguishing
/// two logins under one user name.
/// </summary>
/// <remarks>
/// <para>
/// The fingerprint is keyed, so what it was taken over cannot be
/// recovered from it.
/// </para>
/// </remarks>
public sealed class CredentialReader
{
    public CredentialReader(ReadOnlySpan<byte> key)
    {
        // Keys under 32 octets are refused at construction, so a short key never reaches the HMAC.
        if (key.Length < 32) throw new ArgumentException(
            "The key must be at least 32 octets.", nameof(key));

        // Copied, so later changes to the caller's buffer do not change fingerprints.
        _key = key.ToArray();
    }

    /// <summary>
    /// The user name, the kind of credential and its fingerprint; null when the request has no
    /// User-Name, or one that is not UTF-8.
    /// </summary>
    public Credentials? Read(RadiusPacket packet, SharedSecret secret)
    {
        ArgumentNullException.ThrowIfNull(packet);
        ArgumentNullException.ThrowIfNull(secret);

        if (!packet.TryGetAttribute(RadiusAttributeType.UserName, out var name)) return null;
        string userName;
        try { userName = StrictUtf8.GetString(name.Value.Span); }
        catch (System.Text.DecoderFallbackException) { return null; }

        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _key);
        Append(hmac, RadiusAttributeType.UserName, 0, name.Value.Span);

        var kind = CredentialKind.None;
        if (packet.TryGetAttribute(RadiusAttributeType.UserPassword, out var password))
        {
            kind = CredentialKind.Pap;
            // The password itself, so a retransmission under another authenticator has the same
            // fingerprint; the padding is not part of it.
            var revealed = RadiusCrypto.Conceal(password.Value.Span, secret.Octets, packet.Authenticator.Span, hide: false);
            Append(hmac, RadiusAttributeType.UserPassword, 0, revealed.AsSpan().TrimEnd((byte)0));
        }
        else if (packet.TryGetAttribute(RadiusAttributeType.ChapPassword, out var chap))
        {
            kind = CredentialKind.Chap;
            Append(hmac, RadiusAttributeType.ChapPassword, 0, chap.Value.Span);
            if (packet.TryGetAttribute(RadiusAttributeType.ChapChallenge, out var challenge))
                Append(hmac, RadiusAttributeType.ChapChallenge, 0, challenge.Value.Span);
            else
                Append(hmac, RequestAuthenticatorTag, 0, packet.Authenticator.Span);
        }
        else if (TryGetMicrosoft(packet, MsChapResponse, out var response)
                 || TryGetMicrosoft(packet, MsChap2Response, out response))
        {
            kind = response.Type == MsChapResponse ? CredentialKind.MsChap : CredentialKind.MsChapV2;
            Append(hmac, RadiusAttributeType.VendorSpecific, response.Type, response.Value.Span);
            if (TryGetMicrosoft(packet, MsChapChallenge, out var challenge))
                Append(hmac, RadiusAttributeType.VendorSpecific, MsChapChallenge, challenge.Value.Span);
        }
        else if (packet.TryGetAttribute(RadiusAttributeType.EapMessage, out _))
        {
            kind = CredentialKind.Eap;
            foreach (var attribute in packet.Attributes)
                if (attribute.Type is RadiusAttributeType.EapMessage or RadiusAttributeType.State)
                    Append(hmac, attribute.Type, 0, attribute.Value.Span);
        }

        var hasCallingStation = packet.TryGetAttribute(RadiusAttributeType.CallingStationId, out var station);
        if (hasCallingStation)
            Append(hmac, RadiusAttributeType.CallingStationId, 0, station.Value.Span);

        Span<byte> hash = stackalloc byte[32];
        hmac.GetHashAndReset(hash);
        return new Credentials(userName, kind, new CredentialFingerprint(
            BinaryPrimitives.ReadUInt128BigEndian(hash[..16]), BinaryPrimitives.ReadUInt128BigEndian(hash[16..])),
            hasCallingStation);
    }

    /// <summary>The first Microsoft sub-attribute (RFC 2548) of the type.</summary>
    private static bool TryGetMicrosoft(RadiusPacket packet, byte type, out RadiusAttribute found)
    {
        var subAttributes = new List<RadiusAttribute>();
        foreach (var attribute in packet.Attributes)
        {
            if (attribute.Type != RadiusAttributeType.VendorSpecific || attribute.Value.Length < 4
                || VendorSpecific.VendorId(attribute.Value.Span) != VendorSpecific.Microsoft) continue;
            subAttributes.Clear();
            if (!VendorSpecific.TryReadSubAttributes(attribute.Value, subAttributes)) continue;
            foreach (var sub in subAttributes)
            {
                if (sub.Type != type) continue;
                found = sub;
                return true;
            }
        }
        found = default;
        return false;
    }

    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private const byte MsChapResponse = 1;
    private const byte MsChapChallenge = 11;
    private const byte MsChap2Response = 25;

    /// <summary>
    /// Tag for the request authenticator in the fingerprinted input.
    /// </summary>
    private const byte RequestAuthenticatorTag = 255;

    /// <summary>
    /// Appends one field: type, sub-type, a big-endian 16-bit
    /// length, then the value.
    /// </summary>
    private static void Append(IncrementalHash hmac,
                               byte type, byte subType, ReadOnlySpan<byte> value)
    {
        Span<byte> prefix = stackalloc byte[4];

        // Type, sub-type and length before each value keep fields apart: "ab"+"c" and "a"+"bc"
        // give different input.
        prefix[0] = type;
        prefix[1] = subType;
        // Lengths above 65535 would wrap when cast; RADIUS attribute values are far shorter, so
        // the cast holds for them.
        BinaryPrimitives.WriteUInt16BigEndian(prefix[2..], (ushort)value.Length);
        hmac.AppendData(prefix);
        hmac.AppendData(value);
    }

    private readonly byte[] _key;
}
