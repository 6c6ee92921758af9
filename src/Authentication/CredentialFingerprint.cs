namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// A keyed fingerprint of what a login was sent with.
/// </summary>
/// <remarks>
/// Never shown: <see cref="ToString"/> does not return the content.
/// </remarks>
public readonly record struct CredentialFingerprint(UInt128 High, UInt128 Low)
{
    /// <summary>
    /// Returns a fixed text so the fingerprint never reaches a log by interpolation.
    /// </summary>
    public override string ToString() => "[fingerprint]";
}
