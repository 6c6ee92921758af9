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
    /// Tag for the request authenticator in the fingerprinted input.
    /// </summary>
    private const byte RequestAuthenticatorTag = 255;

    /// <summary>
    /// Appends one field: type, sub-type, a big-endian 16-bit
    /// length, then the value.
    /// </summary>
    private static void Append(System.Security.Cryptography.IncrementalHash hmac,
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
