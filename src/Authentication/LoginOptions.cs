namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// Tunables for the login state machine.
/// </summary>
public sealed class LoginOptions
{
    public const int DefaultTimeoutSeconds = 30;
    public const int DefaultReplyCacheSeconds = 30;
    public const int DefaultApprovalReuseSeconds = 10;
    /// <summary>
    /// Three pushes per minute per user, across all gateways.
    /// </summary>
    public const int DefaultPushesPerMinute = 3;

    /// <remarks>
    /// How long a login waits for an answer.
    /// </remarks>
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

    /// <remarks>
    /// How long an identical request counts as the same login while
    /// one is in progress. Also how long a delivered answer is
    /// repeated to requests that arrive after the login is over.
    /// </remarks>
    public TimeSpan ReplyCacheTime { get; init; } = TimeSpan.FromSeconds(DefaultReplyCacheSeconds);

    /// <summary>How long a recorded approval may satisfy a second gateway form.</summary>
    public TimeSpan ApprovalReuseTime { get; init; } = TimeSpan.FromSeconds(DefaultApprovalReuseSeconds);

    /// <summary>
    /// Per user, whatever the gateway.
    /// </summary>
    public int PushesPerMinute { get; init; } = DefaultPushesPerMinute;

    /// <summary>
    /// Most requests recorded against one login before it stops
    /// accepting more, so that a misbehaving peer cannot grow its
    /// list without bound while its user is waiting.
    /// </summary>
    public int MaxRequestsPerLogin { get; init; } = 16;

    /// <summary>
    /// Most delivered replies remembered for repetition.
    /// </summary>
    public int MaxCachedReplies { get; init; } = 16384;
}
