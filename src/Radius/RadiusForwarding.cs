using System.Diagnostics.CodeAnalysis;

namespace Ixrivex.AuthProxy.Radius;

/// <summary>
/// A gateway's request as the proxy passes it on to a server under that server's secret, and the
/// server's hidden attributes as the proxy passes them back under the gateway's secret.
/// </summary>
public static class RadiusForwarding
{
    private const byte MsMppeSendKey = 16;
    private const byte MsMppeRecvKey = 17;

    /// <summary>
    /// The gateway's Access-Request with the new identifier and authenticator, its User-Password
    /// hidden again under the server's secret, a CHAP-Challenge where the gateway's authenticator
    /// was the challenge, and a new Message-Authenticator first. False when the request would be
    /// longer than a packet or its User-Password is malformed.
    /// </summary>
    public static bool TryBuildRequest(RadiusPacket request, ReadOnlySpan<byte> clientSecret, byte identifier,
        ReadOnlySpan<byte> authenticator, ReadOnlySpan<byte> serverSecret, [NotNullWhen(true)] out byte[]? datagram)
    {
        datagram = null;
        var attributes = new List<RadiusAttribute>(request.Attributes.Count + 2)
        {
            new(RadiusAttributeType.MessageAuthenticator, new byte[16]),
        };
        var chap = false;
        var challenge = false;
        foreach (var attribute in request.Attributes)
        {
            switch (attribute.Type)
            {
                case RadiusAttributeType.MessageAuthenticator:
                    continue;
                case RadiusAttributeType.UserPassword:
                    // RFC 2865, 5.2: 16 to 128 octets, in blocks of 16
                    if (attribute.Value.Length is 0 or > 128 || attribute.Value.Length % 16 != 0)
                        return false;
                    var password = RadiusCrypto.Conceal(attribute.Value.Span, clientSecret, request.Authenticator.Span, hide: false);
                    attributes.Add(new(attribute.Type, RadiusCrypto.Conceal(password, serverSecret, authenticator, hide: true)));
                    continue;
                case RadiusAttributeType.ChapPassword:
                    chap = true;
                    break;
                case RadiusAttributeType.ChapChallenge:
                    challenge = true;
                    break;
            }
            attributes.Add(attribute);
        }
        // Without CHAP-Challenge the gateway's authenticator is the challenge (RFC 2865, 5.3),
        // and the server sees another authenticator.
        if (chap && !challenge)
            attributes.Add(new(RadiusAttributeType.ChapChallenge, request.Authenticator.ToArray()));
        if (RadiusPacket.HeaderLength + RadiusCrypto.AttributesLength(attributes) > RadiusPacket.MaxLength)
            return false;

        datagram = RadiusCrypto.Encode(RadiusCode.AccessRequest, identifier, authenticator, attributes);
        RadiusCrypto.SignMessageAuthenticator(datagram, serverSecret);
        return true;
    }

    /// <summary>
    /// The server's attributes for the gateway: Tunnel-Password (RFC 2868) and MS-MPPE-Send-Key and
    /// Recv-Key (RFC 2548) revealed as the server hid them, for the request it was sent, and hidden
    /// again under the gateway's secret and request authenticator; the rest as they are. False when
    /// one of the hidden attributes is malformed.
    /// </summary>
    public static bool TryTranslateAttributes(IReadOnlyList<RadiusAttribute> attributes, ReadOnlySpan<byte> sentAuthenticator,
        ReadOnlySpan<byte> serverSecret, ReadOnlySpan<byte> requestAuthenticator, ReadOnlySpan<byte> clientSecret,
        [NotNullWhen(true)] out List<RadiusAttribute>? translated)
    {
        translated = new List<RadiusAttribute>(attributes.Count);
        var subAttributes = new List<RadiusAttribute>();
        foreach (var attribute in attributes)
        {
            var value = attribute.Value;
            if (attribute.Type == RadiusAttributeType.TunnelPassword)
            {
                // a tag, then the salt and the hidden string
                if (value.Length < 1 || !TryHideAgain(value[1..], sentAuthenticator, serverSecret, requestAuthenticator, clientSecret, out var hidden))
                {
                    translated = null;
                    return false;
                }
                translated.Add(new(attribute.Type, (byte[])[value.Span[0], .. hidden]));
                continue;
            }

            subAttributes.Clear();
            if (attribute.Type != RadiusAttributeType.VendorSpecific || value.Length < 4
                || VendorSpecific.VendorId(value.Span) != VendorSpecific.Microsoft
                || !VendorSpecific.TryReadSubAttributes(value, subAttributes)
                || !subAttributes.Exists(sub => sub.Type is MsMppeSendKey or MsMppeRecvKey))
            {
                translated.Add(attribute);
                continue;
            }

            var vendor = new List<byte>(value.Length);
            vendor.AddRange(value.Span[..4]);
            foreach (var sub in subAttributes)
            {
                var subValue = sub.Value;
                if (sub.Type is MsMppeSendKey or MsMppeRecvKey)
                {
                    if (!TryHideAgain(sub.Value, sentAuthenticator, serverSecret, requestAuthenticator, clientSecret, out var hidden))
                    {
                        translated = null;
                        return false;
                    }
                    subValue = hidden;
                }
                vendor.Add(sub.Type);
                vendor.Add((byte)(subValue.Length + 2));
                vendor.AddRange(subValue.Span);
            }
            translated.Add(new(attribute.Type, vendor.ToArray()));
        }
        return true;
    }

    /// <summary>
    /// The gateway's Accounting-Request with the new identifier, without its Message-Authenticator,
    /// and its authenticator computed under the server's secret (RFC 2866, 3).
    /// </summary>
    public static byte[] BuildAccountingRequest(RadiusPacket request, byte identifier, ReadOnlySpan<byte> serverSecret)
    {
        var attributes = request.Attributes.Where(a => a.Type != RadiusAttributeType.MessageAuthenticator).ToList();
        var datagram = RadiusCrypto.Encode(RadiusCode.AccountingRequest, identifier, stackalloc byte[16], attributes);
        RadiusCrypto.SignAuthenticator(datagram, stackalloc byte[16], serverSecret);
        return datagram;
    }

    /// <summary>
    /// A salted value (two octets of salt, then the string in blocks of 16, whose first octet is
    /// its length) revealed with the server's secret and hidden with the gateway's, the salt kept.
    /// </summary>
    private static bool TryHideAgain(ReadOnlyMemory<byte> salted, ReadOnlySpan<byte> sentAuthenticator, ReadOnlySpan<byte> serverSecret,
        ReadOnlySpan<byte> requestAuthenticator, ReadOnlySpan<byte> clientSecret, out byte[] hidden)
    {
        hidden = [];
        var hiddenLength = salted.Length - 2;
        if (hiddenLength < 16 || hiddenLength % 16 != 0)
            return false;
        var salt = salted.Span[..2];
        var plain = RadiusCrypto.Conceal(salted.Span[2..], serverSecret, [.. sentAuthenticator, .. salt], hide: false);
        if (plain[0] > hiddenLength - 1)
            return false;
        hidden = [.. salt, .. RadiusCrypto.Conceal(plain, clientSecret, [.. requestAuthenticator, .. salt], hide: true)];
        return true;
    }
}
