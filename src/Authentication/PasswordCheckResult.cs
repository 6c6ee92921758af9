using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// What comes of checking a password: a verdict, and the attributes
/// that go with the reply.
/// </summary>
public sealed class PasswordCheckResult
{
    /// <summary>Turn the client away.</summary>
    public static readonly PasswordCheckResult Rejected = new(PasswordVerdict.Reject, []);

    /// <summary>No reply at all.</summary>
    public static readonly PasswordCheckResult NoAnswer = new(PasswordVerdict.NoAnswer, []);

    /// <summary>
    /// The check was refused.
    /// </summary>
    public static readonly PasswordCheckResult Refused = new(PasswordVerdict.Refused, []);

    public PasswordCheckResult(PasswordVerdict verdict, IReadOnlyList<RadiusAttribute> attributes)
    {
        // An empty list is allowed and is what the three shared results carry.
        ArgumentNullException.ThrowIfNull(attributes);

        Verdict = verdict;
        Attributes = attributes;
    }

    public PasswordVerdict Verdict { get; }

    public IReadOnlyList<RadiusAttribute> Attributes { get; }
}
