namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// What asking the directory who a user is came to.
/// </summary>
/// <remarks>
/// <para>
/// Only <see cref="Found"/> carries a key; <see cref="Unknown"/> and
/// <see cref="Failed"/> carry none.
/// </para>
/// </remarks>
public readonly record struct UserLookup
{
    private UserLookup(UserLookupOutcome outcome, string? key)
    {
        Outcome = outcome;
        Key = key;
    }

    public UserLookupOutcome Outcome { get; }

    /// <summary>The matched key.</summary>
    /// <remarks>
    /// Only with <see cref="UserLookupOutcome.Found"/>.
    /// </remarks>
    public string? Key { get; }

    /// <summary>
    /// An empty key is refused, so a Found result always carries a usable key.
    /// </summary>
    public static UserLookup Found(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return new(UserLookupOutcome.Found, key);
    }

    /// <summary>
    /// Static instances: comparing with these by record equality compares outcome and key.
    /// </summary>
    public static UserLookup Unknown { get; } = new(UserLookupOutcome.Unknown, null);

    public static UserLookup Failed { get; } = new(UserLookupOutcome.Failed, null);
}
