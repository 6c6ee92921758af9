using System.Text;

using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// Recognition of the ASA's access-list download marker.
/// </summary>
/// <remarks>
/// <para>
/// Only this module knows the aaa:event=acl-download shape: a Cisco
/// AV-pair compared without regard to case. When Cisco changes what
/// the device sends, this is the only place that changes.
/// </para>
/// </remarks>
public static class CiscoAclDownload
{
    private const byte AvPair = 1;

    /// <summary>Recognises the marker inside an already-decoded VSA.</summary>
    public static bool IsMarked(RadiusPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);

        // Sub-attributes list, allocated only when a cisco VSA is
        // there at all: Access-Requests without one are most of the
        // traffic, and the buffer would otherwise be created for
        // every one.
        List<RadiusAttribute>? attributes = null;

        foreach (var attribute in packet.Attributes)
        {
            if (attribute.Type != RadiusAttributeType.VendorSpecific) continue;
            // Fewer than five octets cannot hold the four-octet vendor number plus any
            // sub-attribute.
            if (attribute.Value.Length < 5) continue;

            // 9 is Cisco's vendor number.
            if (VendorSpecific.VendorId(attribute.Value.Span) != 9) continue;

            // Created once and cleared per VSA, so a packet with several Cisco VSAs reuses one
            // list.
            attributes ??= [];
            attributes.Clear();

            // A malformed VSA is skipped rather than ending the scan, so a later well-formed one
            // can still carry the marker.
            if (!VendorSpecific.TryReadSubAttributes(attribute.Value, attributes)) continue;

            foreach (var sub in attributes)
            {
                if (sub.Type != AvPair) continue;
                // Case-insensitive ASCII comparison, so "AAA:EVENT=ACL-DOWNLOAD" also matches.
                if (Ascii.EqualsIgnoreCase(sub.Value.Span, Mark)) return true;
            }
        }

        return false;
    }

    /// <summary>The AV-pair the ASA sends on an access-list download.</summary>
    private static ReadOnlySpan<byte> Mark => "aaa:event=acl-download"u8;
}
