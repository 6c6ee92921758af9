using System.Text;

namespace Ixrivex.AuthProxy.Clients;

/// <summary>
/// The secret a gateway and the proxy agree on.
/// </summary>
/// <remarks>
/// <para>
/// Taken as the UTF-8 octets of the configured string. No
/// trailing newline is added, no normalisation is performed.
/// </para>
/// <para>
/// Never logged: <see cref="ToString"/> does not return the content.
/// </para>
/// </remarks>
public sealed class SharedSecret
{
    /// <summary>
    /// Recommended minimum length.
    /// </summary>
    /// <remarks>
    /// Not enforced here, since existing installations may use
    /// shorter secrets.
    /// </remarks>
    public const int RecommendedMinLength = 16;

    public SharedSecret(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);

        // Always UTF-8.
        _octets = Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// For the computations that genuinely need it, and nothing
    /// else.
    /// </summary>
    public ReadOnlySpan<byte> Octets => _octets;

    /// <summary>
    /// Counts octets, not characters; comparisons with RecommendedMinLength are in octets.
    /// </summary>
    public int Length => _octets.Length;

    /// <summary>
    /// Returns a fixed text, so string interpolation or logging the object never exposes the
    /// octets.
    /// </summary>
    public override string ToString() => "[secret]";

    private readonly byte[] _octets;
}
