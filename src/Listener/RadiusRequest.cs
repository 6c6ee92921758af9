/*
 * Carries one accepted packet together with its client and sender address. The handler answers
 * through the send delegate given at construction, and each reply goes back to the address the
 * request came from.
 */
using System.Net;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Listener;

/// <summary>An accepted packet: the sender is known to be a client of this server.</summary>
public sealed class RadiusRequest
{
    private readonly Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> _send;

    internal RadiusRequest(RadiusClient client, IPEndPoint remote, RadiusPacket packet,
        Func<ReadOnlyMemory<byte>, IPEndPoint, CancellationToken, ValueTask> send)
    {
        Client = client;
        Remote = remote;
        Packet = packet;
        _send = send;
    }

    public RadiusClient Client { get; }
    public IPEndPoint Remote { get; }
    public RadiusPacket Packet { get; }

    /// <summary>
    /// Only the stored remote address is added here; how the bytes leave is up to the delegate.
    /// </summary>
    public ValueTask ReplyAsync(ReadOnlyMemory<byte> reply, CancellationToken cancellationToken)
        => _send(reply, Remote, cancellationToken);
}
