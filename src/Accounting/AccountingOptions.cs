using System;
using System.Net;

namespace Ixrivex.AuthProxy.Accounting;

/// <summary>Where gateways' accounting reports are received and where they are passed on.</summary>
public sealed class AccountingOptions
{
    /// <summary>The registered RADIUS accounting port.</summary>
    public const int DefaultPort = 1813;

    /// <summary>Where to listen - <c>[::]:1813</c> takes IPv4 and IPv6 both.</summary>
    public required IPEndPoint Listen { get; init; }

    /// <summary>
    /// The accounting servers requests are passed on to.
    /// </summary>
    public AccountingServerOptions? Servers { get; init; }

    /// <summary>
    /// How long a decided request is answered from the kept copy of its answer instead
    /// of being handled again.
    /// </summary>
    public TimeSpan ReplyCacheTime { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How many decided requests are kept; the soonest to be forgotten go first.
    /// Accounting traffic does not prove its sources, so this bounds the memory the kept
    /// answers can take.</summary>
    public int MaxRepliesKept { get; init; } = 8192;
}
