using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Ixrivex.AuthProxy.Clients;

/// <summary>Which configured client, if any, answers for an address.</summary>
/// <remarks>
/// <para>
/// Matching is by prefix length rather than list order, because a
/// configured subnet and an address inside it would otherwise
/// collide: whichever came first would answer, and changing the
/// order of the configuration file would change which secret
/// applies. Here the most specific network always wins for any
/// address, whatever the file says.
/// </para>
/// </remarks>
public sealed class ClientTable
{
    /// <remarks>
    /// Most specific first, so a linear search finds the best
    /// match without comparing prefix lengths, and so ties
    /// resolve deterministically rather than by enumeration of a
    /// dictionary.
    /// </remarks>
    public ClientTable(IEnumerable<RadiusClient> clients)
    {
        // Nothing here rejects an empty sequence; an empty table answers every lookup with false.
        ArgumentNullException.ThrowIfNull(clients);

        // OrderByDescending is a stable sort, so clients with equal prefix lengths keep their
        // configured order and the first of them wins a tie.
        _byPrefixLength = [.. clients.OrderByDescending(c => c.Network.PrefixLength)];
    }

    public int Count => _byPrefixLength.Length;

    /// <summary>What it was built from, most specific first.</summary>
    /// <remarks>
    /// <para>
    /// The same order the search walks.
    /// </para>
    /// </remarks>
    public IReadOnlyList<RadiusClient> Clients => _byPrefixLength;

    /// <summary>Looks up the client for an address.</summary>
    /// <remarks>
    /// <para>
    /// An IPv6-mapped IPv4 address — what the operating system
    /// reports for an IPv4 peer on a dual-stack socket — matches
    /// IPv4 networks, because that is what it is on the wire.
    /// </para>
    /// </remarks>
    public bool TryFind(IPAddress address, [NotNullWhen(true)] out RadiusClient? client)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Without this, an IPv4 peer seen on a dual-stack socket as ::ffff:a.b.c.d would skip
        // every IPv4 network at the family check below.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        foreach (var candidate in _byPrefixLength)
        {
            // Contains on a network of the other family cannot match; checking the family first
            // keeps each comparison within one address family.
            if (candidate.Network.BaseAddress.AddressFamily != address.AddressFamily) continue;
            if (!candidate.Network.Contains(address)) continue;

            client = candidate;
            return true;
        }

        client = null;
        return false;
    }

    /// <summary>
    /// Parses a network, refusing anything but a plainly written one.
    /// </summary>
    public static bool TryParseNetwork(string text, out IPNetwork network)
    {
        network = default;
        if (String.IsNullOrEmpty(text)) return false;

        var address = text;
        int? prefixLength = null;

        // Ordinal, so the split never depends on the current culture.
        var cut = text.IndexOf('/', StringComparison.Ordinal);
        if (cut >= 0)
        {
            address = text[..cut];
            var digits = text[(cut + 1)..];

            // Up to three digits with no leading zero: "0" and "24" pass, "024", "" and "1234" are
            // refused, so every accepted value fits in an int.
            if (digits.Length is > 3 or 0
                || !digits.All(Char.IsAsciiDigit)
                || (digits.Length > 1 && digits[0] == '0')) return false;

            // Bounded to three digits above, so this cannot fail.
            prefixLength = Int32.Parse(digits, CultureInfo.InvariantCulture);
        }

        // Before IPAddress.TryParse, which accepts what no one should
        // have to write: a bracketed form with a port, a scope
        // identifier. A literal is written out or it is not accepted.
        // Ports do not exist at this layer, and a scope identifier is
        // not something a configured network can mean.
        if (!address.All(static c => Char.IsAsciiHexDigit(c) || c is '.' or ':')
            || !IPAddress.TryParse(address, out var parsedAddress))
            return false;

        // Checked after parsing because the family is only known once the address has been read.
        var isIPv4 = parsedAddress.AddressFamily == AddressFamily.InterNetwork;

        // A dotted quad with a leading zero, or a shortened one,
        // parses under .NET's lenient rules, which is the input that
        // hides how another parser reads it. Refused rather than
        // normalised.
        if (isIPv4 && parsedAddress.ToString() != address) return false;

        // No mapped ones either: lookups map those to IPv4 first, so
        // a network written that way could never match. Nor a scope
        // identifier: an IPNetwork cannot hold one.
        if (!isIPv4 && (parsedAddress.IsIPv4MappedToIPv6 || parsedAddress.ScopeId != 0)) return false;

        var maximum = isIPv4 ? 32 : 128;
        var length = prefixLength ?? maximum;
        // The range check comes first, so the bit loop never reads past 16 bytes.
        if (length > maximum
            || !HostBitsAreZero(parsedAddress, length))
            return false;

        network = new IPNetwork(parsedAddress, length);
        return true;
    }

    /// <remarks>
    /// A network whose base holds bits below its prefix length is
    /// not the network it claims to be: `fe80::/64` is fine, but
    /// `fe80::1/64` is refused. Treated as configuration error rather
    /// than quietly corrected, because the thing written down is not
    /// what it says.
    /// </remarks>
    private static bool HostBitsAreZero(IPAddress address, int prefixLength)
    {
        Span<byte> bytes = stackalloc byte[16];
        // Written is 4 for IPv4 and 16 for IPv6, which bounds the loop to the real address width.
        address.TryWriteBytes(bytes, out var written);

        for (var bit = prefixLength; bit < written * 8; bit++)
        {
            if ((bytes[bit / 8] & (0x80 >> (bit % 8))) != 0) return false;
        }

        return true;
    }

    private readonly RadiusClient[] _byPrefixLength;
}
