using System.Diagnostics.CodeAnalysis;

namespace Ixrivex.AuthProxy.Radius;

/// <summary>Why a datagram is not a packet; the name goes to the log.</summary>
public enum RadiusParseError
{
    None,
    TooShort,
    LengthOutOfRange,
    LengthPastDatagram,
    AttributeMalformed,
}

/// <summary>
/// One RADIUS packet (RFC 2865, 3): its own copy of the octets, which Message-Authenticator and
/// the authenticators are computed over, and its attributes in order.
/// </summary>
public sealed class RadiusPacket
{
    public const int HeaderLength = 20;
    public const int MaxLength = 4096;

    private readonly byte[] _bytes;

    private RadiusPacket(byte[] bytes, List<RadiusAttribute> attributes)
    {
        _bytes = bytes;
        Attributes = attributes;
    }

    /// <summary>The packet as received, up to its Length.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    public RadiusCode Code => (RadiusCode)_bytes[0];

    public byte Identifier => _bytes[1];

    public ReadOnlyMemory<byte> Authenticator => _bytes.AsMemory(4, 16);

    public IReadOnlyList<RadiusAttribute> Attributes { get; }

    /// <summary>The first attribute of the type.</summary>
    public bool TryGetAttribute(byte type, out RadiusAttribute attribute)
    {
        foreach (var candidate in Attributes)
        {
            if (candidate.Type == type)
            {
                attribute = candidate;
                return true;
            }
        }
        attribute = default;
        return false;
    }

    /// <summary>
    /// Reads the header and the attributes. The Length field must lie between 20 and 4096 and
    /// within the datagram; octets past it are ignored.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> datagram, [NotNullWhen(true)] out RadiusPacket? packet,
        out RadiusParseError error)
    {
        packet = null;
        if (datagram.Length < HeaderLength)
        {
            error = RadiusParseError.TooShort;
            return false;
        }
        var length = (datagram[2] << 8) | datagram[3];
        if (length is < HeaderLength or > MaxLength)
        {
            error = RadiusParseError.LengthOutOfRange;
            return false;
        }
        if (length > datagram.Length)
        {
            error = RadiusParseError.LengthPastDatagram;
            return false;
        }

        var bytes = datagram[..length].ToArray();
        var attributes = new List<RadiusAttribute>();
        for (var at = HeaderLength; at < length; at += bytes[at + 1])
        {
            if (length - at < 2 || bytes[at + 1] < 2 || bytes[at + 1] > length - at)
            {
                error = RadiusParseError.AttributeMalformed;
                return false;
            }
            attributes.Add(new RadiusAttribute(bytes[at], bytes.AsMemory(at + 2, bytes[at + 1] - 2)));
        }

        packet = new RadiusPacket(bytes, attributes);
        error = RadiusParseError.None;
        return true;
    }
}
