using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>
/// Asks the servers, for one request: one datagram at a time, timing out, retrying, and moving
/// on to the next server when one does not answer.
/// </summary>
/// <param name="options">
/// How the servers are asked.
/// </param>
/// <param name="names">
/// The counters and log events of the caller's exchange.
/// </param>
/// <param name="counters">
/// Where the everyday counts go.
/// </param>
/// <param name="log">
/// Where the lines go.
/// </param>
/// <param name="time">
/// What tells the time.
/// </param>
/// <param name="lookUp">
/// What looks a server up by host name (the system resolver by default).
/// </param>
/// <param name="clients">
/// How many clients may use the exchange at the same time; divides <see cref="ServerListOptions.MaxRequestsInWork"/>.
/// </param>
internal sealed class ServerExchange
{
    private readonly ServerListOptions _options;
    private readonly ServerExchangeNames _names;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly TimeProvider _time;
    private readonly ServerState[] _servers;
    private readonly long _notAnsweringTicks;
    private readonly long _warnEveryTicks;
    private readonly long _lookupEveryTicks;
    private readonly long _lookupAgainTicks;
    private readonly Func<string, CancellationToken, ValueTask<IPAddress[]>> _lookUp;
    private readonly RequestShares _shares;

    // When a client was last refused, by which bound: a client with a storm behind it is
    // warned once a minute, not on every request.
    private readonly ConcurrentDictionary<RadiusClient, long> _lastClientFull = new();
    private readonly ConcurrentDictionary<RadiusClient, long> _lastSharedFull = new();
    private long _lastAllFull = long.MinValue;

    /// <summary>
    /// Creates the exchange.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// When there is nothing to ask, or the tries or the timeout are not positive.
    /// </exception>
    public ServerExchange(
        ServerListOptions options,
        ServerExchangeNames names,
        Counters counters,
        Log log,
        TimeProvider time,
        Func<string, CancellationToken, ValueTask<IPAddress[]>>? lookUp = null,
        int clients = 1)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);

        if (options.Servers.Count == 0)
        {
            throw new ArgumentException("At least one server is required.", nameof(options));
        }
        if (options.Tries < 1 || options.Timeout <= TimeSpan.Zero)
        {
            throw new ArgumentException("Tries and timeout must be positive.", nameof(options));
        }

        _options = options;
        _names = names;
        _counters = counters;
        _log = log;
        _time = time;
        _servers = options.Servers.Select(server => new ServerState(server)).ToArray();
        // Durations become timestamp ticks of the given TimeProvider so they can be compared with
        // GetTimestamp differences.
        _notAnsweringTicks = (long)(options.NotAnsweringTime.TotalSeconds * time.TimestampFrequency);
        _warnEveryTicks = 60L * time.TimestampFrequency;
        _lookupEveryTicks = (long)(options.LookupEvery.TotalSeconds * time.TimestampFrequency);
        _lookupAgainTicks = (long)(options.LookupAgainAfterFailure.TotalSeconds * time.TimestampFrequency);
        _lookUp = lookUp ?? (static async (host, ct) => await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false));
        // The shares split MaxRequestsInWork among the given number of clients.
        _shares = new RequestShares(options.MaxRequestsInWork, clients);
    }

    /// <summary>
    /// How many requests one client may have against the servers at once.
    /// </summary>
    public int RequestsPerClient => _shares.PerClient;

    /// <summary>
    /// Sends one request to the servers, in order, and waits for its answer.
    /// </summary>
    /// <param name="question">
    /// What is asked, and whom.
    /// </param>
    /// <param name="client">
    /// The client that asks.
    /// </param>
    /// <param name="cancellationToken">
    /// Lets the wait be cancelled outright.
    /// </param>
    /// <returns>
    /// The accepted answer, or nothing when no server answered acceptably.
    /// </returns>
    public async ValueTask<TResult?> AskAsync<TResult>(IServerQuestion<TResult> question, RadiusClient client, CancellationToken cancellationToken)
        where TResult : class
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(client);

        switch (_shares.TryEnter(client))
        {
            case ShareEntry.Entered:
                break;
            // Any other entry means a bound was reached; the request gets no answer and no share
            // was taken, so Exit is not called.
            case var refused:
                Refused(client, refused);
                return null;
        }
        try
        {
            // The order is taken once per request; a server marked not answering during this
            // request keeps its place until the next one.
            foreach (var state in InOrder())
            {
                var answer = await AskAsync(state, question, cancellationToken).ConfigureAwait(false);
                if (answer != null)
                {
                    return answer;
                }
            }
            return null;
        }
        finally
        {
            // The share is given back however the asking ends, cancellation and exceptions
            // included.
            _shares.Exit(client);
        }
    }

    // Every refusal is counted; the warning is written at most once a minute, per client for
    // the client's own and the shared bound, and once for the proxy as a whole.
    private void Refused(RadiusClient client, ShareEntry entry)
    {
        _counters.Add(_names.RequestsRefused);

        var now = _time.GetTimestamp();
        // compare-and-exchange: of two requests refused at once, only one writes the warning
        if (entry == ShareEntry.AllFull)
        {
            var last = Volatile.Read(in _lastAllFull);
            // long.MinValue means never warned; checking it first avoids now minus MinValue
            // overflowing.
            if ((last != long.MinValue && now - last < _warnEveryTicks)
                || Interlocked.CompareExchange(ref _lastAllFull, now, last) != last)
            {
                return;
            }
        }
        else
        {
            var clientFull = entry == ShareEntry.ClientFull;
            // Only the client's own bound has its own counter; every refusal was already counted
            // above.
            if (clientFull)
            {
                _counters.Add(_names.RequestsRefusedClient);
            }
            var clients = clientFull ? _lastClientFull : _lastSharedFull;
            // The first refusal of a client adds MinValue, so that client is warned at once.
            var last = clients.GetOrAdd(client, long.MinValue);
            if ((last != long.MinValue && now - last < _warnEveryTicks)
                || !clients.TryUpdate(client, now, last))
            {
                return;
            }
        }

        var (limit, limitOf, hint) = entry switch
        {
            ShareEntry.ClientFull =>
                (_shares.PerClient, "client",
                    "This gateway has as many requests waiting for a server as one gateway may have; more of its requests get no reply until some are answered. The server answers slowly or not at all, or the gateway sends more than the server can take."),
            // The gateway is within its own places, but the places that the gateways share are gone: the story is of the gateways together, not of this one.
            ShareEntry.SharedFull =>
                (_shares.Shared, "shared",
                    "This gateway has its own places in use, and the places that the gateways share are all in use; more of its requests get no reply until some are answered. Other gateways send more than the server answers, or the server answers slowly or not at all."),
            _ =>
                (_shares.Places, "all",
                    "As many requests wait for a server as the proxy allows; more get no reply until some are answered. The server answers slowly or not at all."),
        };
        _log.Warn(_names.RequestsRefusedEvent, LogField.Of("client", client.Name), LogField.Of("limit", limit), LogField.Of("limit_of", limitOf), LogField.Of("hint", hint));
    }

    // When one of them has been left out because it did not answer, the others are asked first
    // and the one that did not answer goes last, instead of paying the timeout of the absence
    // on every single request of every client.
    private ServerState[] InOrder()
    {
        // A single server is asked whether or not it answered, with no copy of the array.
        if (_servers.Length == 1)
        {
            return _servers;
        }
        var now = _time.GetTimestamp();
        var ordered = new ServerState[_servers.Length];
        var tail = 0;
        foreach (var state in _servers)
        {
            // Two passes keep the configured order within each group; a server whose deadline has
            // passed counts as answering.
            if (Volatile.Read(in state.NotAnsweringUntil) <= now)
            {
                ordered[tail++] = state;
            }
        }
        foreach (var state in _servers)
        {
            if (Volatile.Read(in state.NotAnsweringUntil) > now)
            {
                ordered[tail++] = state;
            }
        }
        return ordered;
    }

    private async ValueTask<TResult?> AskAsync<TResult>(ServerState state, IServerQuestion<TResult> question, CancellationToken cancellationToken) where TResult : class
    {
        var addresses = await WhereAsync(state, cancellationToken).ConfigureAwait(false);
        foreach (var endPoint in addresses)
        {
            var answer = await AskAtAsync(state, endPoint, question, cancellationToken).ConfigureAwait(false);
            if (answer != null)
            {
                return answer;
            }
            NoAnswerFrom(state, endPoint);
        }
        // Without addresses, nothing was asked; the null address makes the warning point at the
        // host name.
        Unanswered(state, addresses.Length == 0 ? null : addresses[0]);
        return null;
    }

    // One socket per request, never shared between two requests, so that only answers to this
    // request arrive on it; the receive buffer comes from the pool and is returned at the end.
    private async ValueTask<TResult?> AskAtAsync<TResult>(ServerState state, IPEndPoint endPoint, IServerQuestion<TResult> question, CancellationToken cancellationToken)
        where TResult : class
    {
        // A fresh random identifier per request; the same identifier and authenticator are resent
        // on every try, so a late answer to an earlier try is still accepted.
        var identifier = (byte)RandomNumberGenerator.GetInt32(256);
        if (!question.TryBuild(state.Server, identifier, out var datagram, out var authenticator, out var instead))
        {
            return instead;
        }

        // the protocol's largest packet, plus a byte to see it crossed
        var buffer = ArrayPool<byte>.Shared.Rent(RadiusPacket.MaxLength + 1);
        Socket? socket = null;
        try
        {
            try
            {
                socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Without this, an ICMP port-unreachable from a previous send could fail a later
                // receive on the same UDP socket.
                UdpSockets.IgnoreConnectionReset(socket);
                // Binding to port 0 of the any-address of the same family gives an ephemeral port,
                // so the receive can start even before the first send.
                socket.Bind(new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            catch (SocketException exception)
            {
                SocketFailed(state, exception);
                // nowhere to send it is no different from no answer
                return null;
            }

            var anySender = new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            for (var attempt = 1; attempt <= _options.Tries; attempt++)
            {
                // The timeout is per try, linked with the caller's token so either ends the
                // receive; the filter below tells them apart.
                using var timeout = new CancellationTokenSource(_options.Timeout, _time);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

                try
                {
                    // The send uses only the caller's token, not the timeout.
                    _ = await socket.SendToAsync(datagram, SocketFlags.None, endPoint, cancellationToken).ConfigureAwait(false);
                }
                catch (SocketException exception)
                {
                    SocketFailed(state, exception);
                    // once more would be no different
                    break;
                }
                // Counted only after a successful send, so a failed send counts neither as a
                // request nor as a resend.
                _counters.Add(attempt == 1 ? _names.Requests : _names.RequestsResent);

                // Datagrams that are dropped keep the loop waiting within the same try; only the
                // timeout, the caller or a socket error ends it.
                while (true)
                {
                    SocketReceiveFromResult received;
                    try
                    {
                        received = await socket.ReceiveFromAsync(buffer.AsMemory(0, RadiusPacket.MaxLength + 1), SocketFlags.None, anySender, linked.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // the timeout, not the caller
                        break;
                    }
                    catch (SocketException exception) when (exception.SocketErrorCode == SocketError.MessageSize)
                    {
                        // larger than the buffer, so larger than any packet of the protocol
                        _counters.Add(_names.DroppedMalformed);
                        // The try's timeout still bounds this loop, so a flood of oversize
                        // datagrams cannot hold it past Timeout.
                        continue;
                    }
                    catch (SocketException exception)
                    {
                        SocketFailed(state, exception);
                        return null;
                    }

                    var answer = Read(state, endPoint, question, identifier, authenticator, buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint);
                    if (answer != null)
                    {
                        return answer;
                    }
                }
            }

            return null;
        }
        finally
        {
            socket?.Dispose();
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // Whether a datagram is the reply to this request is decided by the question; what comes
    // from elsewhere, does not parse, or is not verified is dropped and counted, not passed on.
    private TResult? Read<TResult>(ServerState state, IPEndPoint sentTo, IServerQuestion<TResult> question, byte identifier, byte[] authenticator, ReadOnlySpan<byte> datagram, IPEndPoint from)
        where TResult : class
    {
        var server = state.Server;

        // A reply comes from where the request went. Nothing else has any business being believed.
        if (!from.Equals(sentTo))
        {
            Dropped(_names.DroppedWrongSource, server, "wrong_source");
            return null;
        }

        // 4096 is the largest allowed packet; a received length of 4097 means the datagram was
        // longer and was cut.
        if (datagram.Length > RadiusPacket.MaxLength || !RadiusPacket.TryParse(datagram, out var packet, out _))
        {
            Dropped(_names.DroppedMalformed, server, "malformed");
            return null;
        }

        switch (question.Read(server, identifier, authenticator, packet, out var answer))
        {
            // Taken with a null answer falls to the default and is dropped as unexpected.
            case ReplyRead.Taken when answer != null:
                break;
            case ReplyRead.NoMessageAuthenticator:
                _counters.Add(_names.DroppedNoMessageAuthenticator);
                Warn(state, Warning.NoMessageAuthenticator, _names.ReplyNoMessageAuthenticator, "Update the server so that it signs its replies, or set requireMessageAuthenticator to false for this server.");
                return null;
            case ReplyRead.NotVerified:
                _counters.Add(_names.DroppedNotVerified);
                Warn(state, Warning.NotVerified, _names.ReplyNotVerified, "The secret here and on the server probably differ.");
                return null;
            default:
                Dropped(_names.DroppedUnexpected, server, "not_a_reply_to_this_request");
                return null;
        }

        _counters.Add(_names.Replies);
        // logged the first time it answers again
        if (Interlocked.Exchange(ref state.NotAnsweringUntil, 0) != 0)
        {
            _log.Info(_names.Answering, LogField.Of("server", server.Name));
        }
        return answer;
    }

    // No address of the server answered: it goes last for a while, a server given by host name
    // is looked up again soon, and the warning is written when it stops answering.
    private void Unanswered(ServerState state, IPEndPoint? asked)
    {
        _counters.Add(_names.NoAnswer);

        var now = _time.GetTimestamp();
        if (state.Server.EndPoint == null)
        {
            // the addresses may have changed, so the next lookup is brought forward, though
            // not sooner than the spacing after the last one allows
            lock (state)
            {
                // The min keeps an earlier scheduled lookup; the max keeps at least
                // LookupAgainAfterFailure after the last one. With LookedUpAt 100, a spacing of 50
                // and now 120, the next lookup moves to 150 unless it was already due sooner.
                state.LookupAfter = Math.Min(state.LookupAfter, Math.Max(now, state.LookedUpAt + _lookupAgainTicks));
            }
        }

        // Exchange returns the previous deadline, so only the first failure after the server was
        // last marked answering (previous value at or before now, 0 included) writes the warning;
        // later failures just push the deadline forward.
        if (Interlocked.Exchange(ref state.NotAnsweringUntil, now + _notAnsweringTicks) <= now)
        {
            _log.Warn(_names.NotAnswering
                , LogField.Of("server", state.Server.Name)
                , LogField.Of("address", asked?.ToString() ?? state.Server.Target)
                , LogField.Of("hint", asked == null
                    ? "The host name of the server has no address. Check the name and the name servers of this host."
                    : "Check the address and port, that this proxy is a RADIUS client on the server, and the secret."));
        }
    }

    // When a host name resolves to several addresses and the one asked first did not answer,
    // the next one is asked first from now on.
    private static void NoAnswerFrom(ServerState state, IPEndPoint asked)
    {
        if (state.Server.EndPoint != null)
        {
            // a fixed address, nothing to turn to
            return;
        }
        lock (state)
        {
            var addresses = state.Addresses;
            // The address is checked against the one in use, so two requests failing on the same
            // address move InUse only once, not past a good address.
            if (addresses?.Length > 1 && addresses[state.InUse % (uint)addresses.Length].Equals(asked.Address))
            {
                state.InUse++;
            }
        }
    }

    // The addresses to ask, in order: the configured one, or those of the host name, looked up
    // when due and starting with the one in use.
    private async ValueTask<IPEndPoint[]> WhereAsync(ServerState state, CancellationToken cancellationToken)
    {
        var server = state.Server;
        if (server.EndPoint != null)
        {
            return new[] { server.EndPoint };
        }

        Task? lookup = null;
        lock (state)
        {
            if (_time.GetTimestamp() >= state.LookupAfter)
            {
                // several requests do not start a lookup each
                state.Lookup ??= Task.Run(() => LookUpAsync(state), CancellationToken.None);
            }
            // with no addresses yet, the request waits for the lookup
            lookup = state.Addresses == null ? state.Lookup : null;
        }
        if (lookup != null)
        {
            // WaitAsync lets the caller's cancellation end this wait without cancelling the shared
            // lookup.
            await lookup.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        lock (state)
        {
            var addresses = state.Addresses;
            if (addresses == null || addresses.Length == 0)
            {
                return Array.Empty<IPEndPoint>();
            }
            var endPoints = new IPEndPoint[addresses.Length];
            // InUse only grows and may wrap; taking it modulo the current length keeps it in range
            // when a lookup changes the number of addresses. With three addresses and InUse 4, the
            // order is the second, third, first.
            var first = (int)(state.InUse % (uint)addresses.Length);
            for (var index = 0; index < addresses.Length; index++)
            {
                endPoints[index] = new IPEndPoint(addresses[(first + index) % addresses.Length], server.Port);
            }
            return endPoints;
        }
    }

    // Looks the host name up, bounded in time, and keeps what was found under the lock.
    private async Task LookUpAsync(ServerState state)
    {
        var server = state.Server;
        try
        {
            // The lookup gets as long as all tries of one server plus one more timeout; with a 3
            // second timeout and 2 tries, 9 seconds.
            using var timeout = new CancellationTokenSource(_options.Timeout * (_options.Tries + 1), _time);
            var addresses = await _lookUp(server.Host!, timeout.Token).ConfigureAwait(false);
            lock (state)
            {
                // an empty result replaces the known addresses only once they are old
                if (addresses.Length > 0 || _time.GetTimestamp() - state.LookedUpAt >= _notAnsweringTicks)
                {
                    // in a stable order, so that the address in use does not move
                    state.Addresses = addresses.OrderBy(a => a.ToString()).Distinct().ToArray();
                }
                else
                {
                    // An empty array rather than null marks that a lookup finished, so requests
                    // stop waiting on Lookup and get no addresses instead.
                    state.Addresses ??= Array.Empty<IPAddress>();
                }
                state.LookedUpAt = _time.GetTimestamp();
                state.LookupAfter = state.LookedUpAt + _lookupEveryTicks;
                // A successful lookup clears the not-answering mark, so the server moves back to
                // the front of the order.
                if (Interlocked.Exchange(ref state.NotAnsweringUntil, 0) != 0)
                {
                    _log.Info(_names.Answering, LogField.Of("server", server.Name));
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // This write is not under the lock, unlike the other writes to LookupAfter; it delays
            // the next lookup by LookupAgainAfterFailure.
            state.LookupAfter = _time.GetTimestamp() + _lookupAgainTicks;
            _counters.Add(_names.NamesNotResolved);
            Warn(state, Warning.Name, _names.LookupFailed, exception.Message);
        }
        finally
        {
            lock (state)
            {
                // Cleared in finally, on success and failure alike, so the next due request can
                // start a fresh lookup.
                state.Lookup = null;
            }
        }
    }

    // Counted, and logged at debug level with the reason.
    private void Dropped(Counter counter, RadiusServer server, string reason)
    {
        _counters.Add(counter);
        _log.Debug(_names.ReplyDropped, LogField.Of("server", server.Name), LogField.Of("reason", reason));
    }

    private void SocketFailed(ServerState state, SocketException exception)
    {
        _counters.Add(_names.SocketErrors);
        Warn(state, Warning.Socket, _names.SocketError, exception.SocketErrorCode.ToString());
    }

    // At most one warning a minute of each kind for each server.
    private void Warn(ServerState state, Warning kind, string eventName, string detail)
    {
        ref var last = ref state.LastWarning[(int)kind];
        var now = _time.GetTimestamp();
        var at = Volatile.Read(in last);
        // long.MinValue means never warned; compare-and-exchange keeps two threads from both
        // writing the same warning.
        if (at == long.MinValue || now - at >= _warnEveryTicks)
        {
            if (Interlocked.CompareExchange(ref last, now, at) == at)
            {
                _log.Warn(eventName, LogField.Of("server", state.Server.Name), LogField.Of("detail", detail));
            }
        }
    }

    private enum Warning
    {
        NotVerified
        , NoMessageAuthenticator
        , Socket
        , Name
    }

    private sealed class ServerState
    {
        // Until when the server is asked last, because it did not answer.
        public long NotAnsweringUntil;

        // When each kind of warning was last written for this server.
        public readonly long[] LastWarning = new[] { long.MinValue, long.MinValue, long.MinValue, long.MinValue };

        // the addresses of the host name, and which of them is asked first
        public IPAddress[]? Addresses;
        public uint InUse;
        /// <summary>
        /// MinValue makes the first request of a host-name server start a lookup.
        /// </summary>
        public long LookupAfter = long.MinValue;
        public long LookedUpAt;
        public Task? Lookup;

        public ServerState(RadiusServer server) => Server = server;
        public RadiusServer Server { get; }
    }
}
