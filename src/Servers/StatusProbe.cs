using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>The outcome of probing one server address: the target probed and what it answered.</summary>
public readonly record struct StatusProbeResult(string Target, StatusAnswer Answer);

/// <summary>Tests whether RADIUS servers are alive with a Status-Server exchange.</summary>
public static class StatusProbe
{
    /// <summary>The longest RADIUS packet a reply may be.</summary>
    private const int MaximumPacketLength = 4096;

    /// <summary>Probes the server at each of its addresses; a server known by name is looked up first, and one whose name
    /// resolves to no address is reported as such.</summary>
    public static async Task<IReadOnlyList<StatusProbeResult>> AskAsync(RadiusServer server,
        ServerListOptions options, CancellationToken cancellationToken,
        Func<string, CancellationToken, ValueTask<IPAddress[]>>? lookUp = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(options);
        TimeSpan timeout = options.Timeout;
        int tries = options.Tries;
        IPEndPoint[] targets;
        if (server.EndPoint != null)
        {
            targets = [server.EndPoint];
        }
        else
        {
            targets = await LookUpAsync(server, options.LookupTimeout, lookUp, cancellationToken).ConfigureAwait(false);
            if (targets.Length == 0)
            {
                // A name with no address still yields one result, so the caller always gets at
                // least one entry.
                return [new StatusProbeResult(server.Target, StatusAnswer.NameNotResolved)];
            }
        }

        var results = new List<StatusProbeResult>(targets.Length);
        foreach (IPEndPoint target in targets)
        {
            StatusAnswer answer = await AskAtAsync(target, server, timeout, tries, cancellationToken)
                                      .ConfigureAwait(false);
            // The result names the resolved address, not the server's name, so several addresses
            // of one name stay apart.
            results.Add(new StatusProbeResult(target.ToString(), answer));
        }

        return results;
    }

    /// <summary>The usable addresses of a named server, at most eight, with its port applied; none when the lookup fails or times out.</summary>
    private static async Task<IPEndPoint[]> LookUpAsync(RadiusServer server,
        TimeSpan lookupTimeout, Func<string, CancellationToken, ValueTask<IPAddress[]>>? lookUp,
        CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The lookup's own limit is linked to the caller's token, so either stops it.
        limit.CancelAfter(lookupTimeout);
        try
        {
            IPAddress[] addresses = await (lookUp ?? SystemLookUp)(server.Host, limit.Token)
                .AsTask().WaitAsync(limit.Token).ConfigureAwait(false);
            // Distinct before Take, so eight different addresses are probed at most; the server's
            // port is applied to every one.
            return addresses.Where(RadiusServer.IsHostAddress).Distinct().Take(8)
                .Select(address => new IPEndPoint(address, server.Port)).ToArray();
        }
        catch (SocketException)
        {
            return [];
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The lookup ran out of time: treated like a name with no address.
            return [];
        }
    }

    /// <summary>The system's address lookup, used when none is given.</summary>
    private static async ValueTask<IPAddress[]> SystemLookUp(string host, CancellationToken cancellationToken)
        => await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);

    /// <summary>Sends a Status-Server request to one address, resending it up to the number of tries, and reports the first
    /// verified answer; a reply that fails verification is remembered, and an unreachable port is reported as refused.</summary>
    [SuppressMessage("Design", "MA0051:Method is too long", Justification = "the exchange is the unit here, worked the one way")]
    private static async Task<StatusAnswer> AskAtAsync(IPEndPoint target, RadiusServer server,
        TimeSpan timeout, int tries, CancellationToken cancellationToken)
    {
        byte[] authenticator = RandomNumberGenerator.GetBytes(16);
        // Any of the 256 identifier values; replies with another identifier are ignored in Read.
        var identifier = (byte) RandomNumberGenerator.GetInt32(byte.MaxValue + 1);
        byte[] datagram = RadiusCrypto.BuildStatusServer(identifier, authenticator, server.Secret.Octets);
        // One octet over the packet limit, so a datagram that fills the buffer is known to be too
        // long and Read drops it.
        var receiveBuffer = new byte[MaximumPacketLength + 1];
        StatusAnswer unproven = StatusAnswer.NoAnswer;
        try
        {
            using Socket socket = new(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // A connected socket only receives from the target and is told of ICMP
            // port-unreachable errors, which the Refused case relies on.
            await socket.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
            for (int attempt = 0; attempt < tries; attempt++)
            {
                await socket.SendAsync(datagram, SocketFlags.None, cancellationToken).ConfigureAwait(false);
                // Each try gets its own timeout; running out moves on to the next resend rather
                // than ending the probe.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                limit.CancelAfter(timeout);
                try
                {
                    while (true)
                    {
                        int received;
                        try
                        {
                            received = await socket.ReceiveAsync(receiveBuffer, SocketFlags.None, limit.Token)
                                .ConfigureAwait(false);
                        }
                        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.MessageSize)
                        {
                            // A datagram larger than the buffer is ignored.
                            continue;
                        }

                        switch (Read(receiveBuffer.AsSpan(0, received), identifier, authenticator, server))
                        {
                            case StatusAnswer.Answered:
                                return StatusAnswer.Answered;
                            case StatusAnswer.AnsweredWithoutMessageAuthenticator:
                                return StatusAnswer.AnsweredWithoutMessageAuthenticator;
                            case StatusAnswer.NotVerified:
                                // A reply that fails verification does not end the wait; a later
                                // verified reply still wins, and NotVerified is only reported if
                                // none comes.
                                unproven = StatusAnswer.NotVerified;
                                break;
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            }
        }
        catch (SocketException exception) when (exception.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
        {
            // An ICMP "port unreachable" was reported on the connected socket: nothing listens there.
            return StatusAnswer.Refused;
        }
        catch (SocketException)
        {
            return StatusAnswer.NotSent;
        }

        // After all tries this is NoAnswer, or NotVerified if some unverifiable reply came; zero
        // tries gives NoAnswer without sending.
        return unproven;
    }

    /// <summary>What one received datagram is worth: nothing when it is no reply to the request, otherwise whether it
    /// verifies against the request's authenticator and the server's secret, and whether it carries a message authenticator.</summary>
    private static StatusAnswer? Read(ReadOnlySpan<byte> datagram, byte identifier, byte[] authenticator, RadiusServer server)
    {
        // Null means the datagram is ignored and the wait goes on, for oversized, unparsable or
        // foreign-identifier packets.
        if (datagram.Length > MaximumPacketLength || !RadiusPacket.TryParse(datagram, out RadiusPacket? reply, out _) || reply.Identifier != identifier)
            return null;
        ReadOnlySpan<byte> secret = server.Secret.Octets;
        switch (reply.Code)
        {
            case RadiusCode.AccessAccept:
            case RadiusCode.AccessReject:
            case RadiusCode.AccessChallenge:
                // The message authenticator is not required here, so a reply without one can still
                // be reported as AnsweredWithoutMessageAuthenticator.
                if (RadiusCrypto.VerifyReply(reply, authenticator, secret, false) != ReplyCheck.Ok)
                    return StatusAnswer.NotVerified;
                return reply.TryGetAttribute(RadiusAttributeType.MessageAuthenticator, out _)
                    ? StatusAnswer.Answered : StatusAnswer.AnsweredWithoutMessageAuthenticator;
            // A server may answer Status-Server with an Accounting-Response; it is checked by its
            // response authenticator only.
            case RadiusCode.AccountingResponse:
                return RadiusCrypto.VerifyResponseAuthenticator(reply, authenticator, secret)
                    ? StatusAnswer.Answered : StatusAnswer.NotVerified;
            default:
                return null;
        }
    }
}
