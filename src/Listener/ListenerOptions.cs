using System.Net;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Listener;

/// <summary>Settings of the proxy's own listener: where it listens, which request codes it accepts, whether it handles
/// accounting, and how many requests it keeps in work at once.</summary>
public sealed class ListenerOptions
{
    /// <summary>The address and port requests are received on.</summary>
    public required IPEndPoint EndPoint { get; init; }

    /// <summary>The most requests in work at once.</summary>
    public int PacketsInWork { get; init; } = 2048;

    /// <summary>The most requests in work at once for one client.</summary>
    public int PacketsInWorkPerClient { get; init; } = 512;

    /// <summary>Whether Accounting-Request packets are handled.</summary>
    public bool Accounting { get; init; }

    /// <summary>The request codes the listener accepts.</summary>
    public required IReadOnlySet<RadiusCode> AcceptedCodes { get; init; }

    /// <summary>How long the listener waits for requests in work to finish when it stops.</summary>
    public TimeSpan DrainTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
