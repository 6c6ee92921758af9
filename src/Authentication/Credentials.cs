/*
 * Carries what CredentialReader.Read extracts from one Access-Request: the user name, which
 * credential attribute was found, and a keyed fingerprint.
 */
namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// What a request is a login for.
/// </summary>
public sealed class Credentials
{
    internal Credentials(string userName, CredentialKind kind,
        CredentialFingerprint fingerprint, bool hasCallingStation)
    {
        UserName = userName;
        Kind = kind;
        Fingerprint = fingerprint;
        HasCallingStation = hasCallingStation;
    }

    public string UserName { get; }

    public CredentialKind Kind { get; }

    public CredentialFingerprint Fingerprint { get; }

    /// <summary>
    /// True when Calling-Station-Id was present; its value is then also hashed into the
    /// fingerprint.
    /// </summary>
    public bool HasCallingStation { get; }
}
