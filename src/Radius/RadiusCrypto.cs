using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Ixrivex.AuthProxy.Radius;

/// <summary>What checking a reply came to.</summary>
public enum ReplyCheck
{
    Ok,
    MissingMessageAuthenticator,
    ResponseAuthenticatorWrong,
    MessageAuthenticatorWrong,
}

/// <summary>
/// The authenticators and the hiding of RADIUS: MD5 and HMAC-MD5 as RFC 2865, 2866, 2868,
/// 3579 and 5997 use them. Every reply built here carries the request's Proxy-State attributes
/// in order; a reply to an Access-Request or a Status-Server carries Message-Authenticator
/// first.
/// </summary>
public static class RadiusCrypto
{
    private const int MessageAuthenticatorOffset = RadiusPacket.HeaderLength + 2;

    /// <summary>The shortest reply to the request: the header, Message-Authenticator and the request's Proxy-State.</summary>
    public static int MinimumReplyLength(RadiusPacket request) => RadiusPacket.HeaderLength + 18 + ProxyStateLength(request);

    /// <summary>The length of an Accounting-Response to the request with these attributes.</summary>
    public static int AccountingResponseLength(RadiusPacket request, IReadOnlyList<RadiusAttribute> attributes)
        => RadiusPacket.HeaderLength + AttributesLength(attributes) + ProxyStateLength(request);

    /// <summary>A reply with Message-Authenticator, signed for the request.</summary>
    public static byte[] BuildReply(RadiusCode code, RadiusPacket request, IReadOnlyList<RadiusAttribute> attributes,
        ReadOnlySpan<byte> secret) => Build(code, request, attributes, true, secret);

    /// <summary>The answer to a Status-Server: Access-Accept, or Accounting-Response on the accounting port.</summary>
    public static byte[] BuildStatusAnswer(RadiusPacket request, bool accounting, ReadOnlySpan<byte> secret)
        => Build(accounting ? RadiusCode.AccountingResponse : RadiusCode.AccessAccept, request, [], true, secret);

    /// <summary>An Accounting-Response, which has no Message-Authenticator.</summary>
    public static byte[] BuildAccountingResponse(RadiusPacket request, IReadOnlyList<RadiusAttribute> attributes,
        ReadOnlySpan<byte> secret) => Build(RadiusCode.AccountingResponse, request, attributes, false, secret);

    /// <summary>A Status-Server request with Message-Authenticator (RFC 5997).</summary>
    public static byte[] BuildStatusServer(byte identifier, ReadOnlySpan<byte> authenticator, ReadOnlySpan<byte> secret)
    {
        var packet = Encode(RadiusCode.StatusServer, identifier, authenticator,
            [new RadiusAttribute(RadiusAttributeType.MessageAuthenticator, new byte[16])]);
        SignMessageAuthenticator(packet, secret);
        return packet;
    }

    /// <summary>Whether the request's Message-Authenticator is the HMAC-MD5 of the packet under the secret.</summary>
    public static bool VerifyRequestMessageAuthenticator(RadiusPacket packet, ReadOnlySpan<byte> secret)
        => VerifyMessageAuthenticator(packet, packet.Authenticator.Span, secret) == true;

    /// <summary>Whether the Accounting-Request's authenticator is the MD5 of the packet, with zeros in its place, and the secret.</summary>
    public static bool VerifyAccountingRequest(RadiusPacket packet, ReadOnlySpan<byte> secret)
        => CryptographicOperations.FixedTimeEquals(
            ResponseAuthenticator(packet.Bytes.Span, stackalloc byte[16], secret), packet.Authenticator.Span);

    /// <summary>Whether the reply's authenticator is the MD5 of the reply with the request's authenticator, and the secret.</summary>
    public static bool VerifyResponseAuthenticator(RadiusPacket reply, ReadOnlySpan<byte> requestAuthenticator,
        ReadOnlySpan<byte> secret)
        => CryptographicOperations.FixedTimeEquals(
            ResponseAuthenticator(reply.Bytes.Span, requestAuthenticator, secret), reply.Authenticator.Span);

    /// <summary>Checks a reply's Response Authenticator and, when present or required, its Message-Authenticator.</summary>
    public static ReplyCheck VerifyReply(RadiusPacket reply, ReadOnlySpan<byte> requestAuthenticator, ReadOnlySpan<byte> secret,
        bool requireMessageAuthenticator)
    {
        if (!VerifyResponseAuthenticator(reply, requestAuthenticator, secret))
            return ReplyCheck.ResponseAuthenticatorWrong;
        return VerifyMessageAuthenticator(reply, requestAuthenticator, secret) switch
        {
            true => ReplyCheck.Ok,
            false => ReplyCheck.MessageAuthenticatorWrong,
            null => requireMessageAuthenticator ? ReplyCheck.MissingMessageAuthenticator : ReplyCheck.Ok,
        };
    }

    /// <summary>
    /// The header and the attributes as octets, the Length set; the authenticator is written as given.
    /// </summary>
    internal static byte[] Encode(RadiusCode code, byte identifier, ReadOnlySpan<byte> authenticator,
        IReadOnlyList<RadiusAttribute> attributes)
    {
        var packet = new byte[RadiusPacket.HeaderLength + AttributesLength(attributes)];
        packet[0] = (byte)code;
        packet[1] = identifier;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        authenticator.CopyTo(packet.AsSpan(4, 16));
        var at = RadiusPacket.HeaderLength;
        foreach (var attribute in attributes)
        {
            packet[at] = attribute.Type;
            packet[at + 1] = (byte)(attribute.Value.Length + 2);
            attribute.Value.Span.CopyTo(packet.AsSpan(at + 2));
            at += attribute.Value.Length + 2;
        }
        return packet;
    }

    /// <summary>The octets the attributes take in a packet.</summary>
    internal static int AttributesLength(IEnumerable<RadiusAttribute> attributes) => attributes.Sum(a => a.Value.Length + 2);

    /// <summary>
    /// Writes the HMAC-MD5 of the packet, as it stands with zeros in its first attribute, into that
    /// attribute, which must be Message-Authenticator.
    /// </summary>
    internal static void SignMessageAuthenticator(byte[] packet, ReadOnlySpan<byte> secret)
        => HMACMD5.HashData(secret, packet, packet.AsSpan(MessageAuthenticatorOffset, 16));

    /// <summary>
    /// Writes the authenticator MD5(packet with <paramref name="authenticator"/> in its place, secret)
    /// into the packet: a Response Authenticator, or with zeros an Accounting-Request's.
    /// </summary>
    internal static void SignAuthenticator(byte[] packet, ReadOnlySpan<byte> authenticator, ReadOnlySpan<byte> secret)
        => ResponseAuthenticator(packet, authenticator, secret).CopyTo(packet.AsSpan(4));

    /// <summary>
    /// Hides or reveals a value with the chain of RFC 2865, 5.2: each block of 16 octets is XORed
    /// with MD5(secret, previous hidden block), the first with MD5(secret, <paramref name="seed"/>).
    /// The seed is the request authenticator, with a salt after it for RFC 2868 and RFC 2548.
    /// </summary>
    internal static byte[] Conceal(ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret, ReadOnlySpan<byte> seed, bool hide)
    {
        var output = new byte[input.Length];
        Span<byte> chained = stackalloc byte[secret.Length + Math.Max(seed.Length, 16)];
        secret.CopyTo(chained);
        seed.CopyTo(chained[secret.Length..]);
        var hashed = chained[..(secret.Length + seed.Length)];
        Span<byte> key = stackalloc byte[16];
        for (var at = 0; at < input.Length; at += 16)
        {
            MD5.HashData(hashed, key);
            var block = Math.Min(16, input.Length - at);
            for (var index = 0; index < block; index++)
                output[at + index] = (byte)(input[at + index] ^ key[index]);
            (hide ? (ReadOnlySpan<byte>)output : input).Slice(at, block).CopyTo(chained[secret.Length..]);
            hashed = chained[..(secret.Length + 16)];
        }
        return output;
    }

    private static byte[] Build(RadiusCode code, RadiusPacket request, IReadOnlyList<RadiusAttribute> attributes,
        bool messageAuthenticator, ReadOnlySpan<byte> secret)
    {
        var all = new List<RadiusAttribute>(attributes.Count + 2);
        if (messageAuthenticator)
            all.Add(new RadiusAttribute(RadiusAttributeType.MessageAuthenticator, new byte[16]));
        all.AddRange(attributes);
        all.AddRange(request.Attributes.Where(a => a.Type == RadiusAttributeType.ProxyState));
        // The request authenticator stands in the reply while Message-Authenticator is computed.
        var reply = Encode(code, request.Identifier, request.Authenticator.Span, all);
        if (messageAuthenticator)
            SignMessageAuthenticator(reply, secret);
        SignAuthenticator(reply, request.Authenticator.Span, secret);
        return reply;
    }

    private static byte[] ResponseAuthenticator(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> authenticator, ReadOnlySpan<byte> secret)
    {
        var input = new byte[packet.Length + secret.Length];
        packet.CopyTo(input);
        authenticator.CopyTo(input.AsSpan(4, 16));
        secret.CopyTo(input.AsSpan(packet.Length));
        return MD5.HashData(input);
    }

    /// <summary>
    /// Null without a Message-Authenticator; else whether it is the HMAC-MD5 of the packet with
    /// <paramref name="authenticator"/> in the authenticator field and zeros in its own value.
    /// </summary>
    private static bool? VerifyMessageAuthenticator(RadiusPacket packet, ReadOnlySpan<byte> authenticator, ReadOnlySpan<byte> secret)
    {
        var bytes = packet.Bytes.Span;
        for (var at = RadiusPacket.HeaderLength; at < bytes.Length; at += bytes[at + 1])
        {
            if (bytes[at] != RadiusAttributeType.MessageAuthenticator)
                continue;
            if (bytes[at + 1] != 18)
                return false;
            var copy = bytes.ToArray();
            authenticator.CopyTo(copy.AsSpan(4, 16));
            copy.AsSpan(at + 2, 16).Clear();
            return CryptographicOperations.FixedTimeEquals(HMACMD5.HashData(secret, copy), bytes.Slice(at + 2, 16));
        }
        return null;
    }

    private static int ProxyStateLength(RadiusPacket request)
        => AttributesLength(request.Attributes.Where(a => a.Type == RadiusAttributeType.ProxyState));
}
