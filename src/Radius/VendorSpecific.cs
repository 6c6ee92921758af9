using System.Buffers.Binary;

namespace Ixrivex.AuthProxy.Radius;

/// <summary>The value of a Vendor-Specific attribute (RFC 2865, 5.26): a vendor number, then sub-attributes.</summary>
public static class VendorSpecific
{
    /// <summary>Microsoft's vendor number, of the MS-CHAP and MS-MPPE attributes (RFC 2548).</summary>
    public const uint Microsoft = 311;

    /// <summary>The vendor number: the first four octets, big-endian.</summary>
    public static uint VendorId(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt32BigEndian(value);

    /// <summary>
    /// Adds the type, length and value triples after the vendor number to <paramref name="attributes"/>;
    /// false when they do not fill the value exactly.
    /// </summary>
    public static bool TryReadSubAttributes(ReadOnlyMemory<byte> value, List<RadiusAttribute> attributes)
    {
        var span = value.Span;
        if (span.Length < 4)
            return false;
        for (var at = 4; at < span.Length; at += span[at + 1])
        {
            if (span.Length - at < 2 || span[at + 1] < 2 || span[at + 1] > span.Length - at)
                return false;
            attributes.Add(new RadiusAttribute(span[at], value.Slice(at + 2, span[at + 1] - 2)));
        }
        return true;
    }
}
