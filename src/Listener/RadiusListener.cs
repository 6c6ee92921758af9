using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Listener;

/// <summary>
/// Takes Radius packets from UDP and hands the accepted ones to the handler. Reading and handling are
/// different tasks, so a handler that waits never leaves the socket unread.
/// </summary>
public sealed class RadiusListener : IDisposable
{
    private const long WarnEveryMilliseconds = 60_000;

    private readonly ListenerOptions _options;
    private readonly ClientTable _clients;
    private readonly IRadiusHandler _handler;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly Socket _socket;

    private int _inWork;
    // Cancels the handler tasks themselves, which the drain has run out of patience waiting for.
    private readonly CancellationTokenSource _handlerStop = new();
    private readonly CancellationToken _handlerToken;
    // When this client's overload was last reported, so one that keeps going does not fill the log.
    private readonly ConcurrentDictionary<RadiusClient, long> _lastClientOverloaded = new();

    public RadiusListener(
        ListenerOptions options,
        ClientTable clients,
        IRadiusHandler handler,
        Counters counters,
        Log log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);

        _options = options;
        _clients = clients;
        _handler = handler;
        _counters = counters;
        _log = log;
        _socket = new Socket(options.EndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        _handlerToken = _handlerStop.Token;
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;

    public void Start()
    {
        // "::" with IPv6Only=false takes the IPv4 addresses of the same port as well.
        if (_options.EndPoint.AddressFamily == AddressFamily.InterNetworkV6
            && _options.EndPoint.Address.Equals(IPAddress.IPv6Any))
        {
            _socket.DualMode = true;
        }

        UdpSockets.IgnoreConnectionReset(_socket);
        _socket.Bind(_options.EndPoint);
    }

    /// <summary>Returns when cancelled; the handlers still running are waited for first, within the drain timeout.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // One octet more than the largest accepted packet, so a datagram of 4097 octets or more is
        // seen as too long rather than cut to fit.
        var buffer = GC.AllocateUninitializedArray<byte>(RadiusPacket.MaxLength + 1);
        EndPoint anySender = new IPEndPoint(
            _socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        var errorsInARow = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult received;

            try
            {
                received = await _socket
                    .ReceiveFromAsync(buffer.AsMemory(), SocketFlags.None, anySender, cancellationToken)
                    .ConfigureAwait(false);

                errorsInARow = 0;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
            {
                // A datagram that did not fit the buffer is neither parsed nor answered.
                _counters.Add(Counter.Received);
                _counters.Add(Counter.DroppedOversized);
                continue;
            }
            catch (SocketException ex)
            {
                _counters.Add(Counter.ReceiveErrors);

                // Logs the first error and again at the hundredth in a row, so a lasting fault is
                // reported twice, not once per datagram.
                if (++errorsInARow is 1 or 100)
                {
                    _log.Warn("receive_error", LogField.Of("error", ex.SocketErrorCode.ToString()));
                }

                // Nothing else here waits; without the pause the same error is the whole workload.
                if (errorsInARow > 10)
                {
                    try
                    {
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                continue;
            }

            _counters.Add(Counter.Received);

            try
            {
                // A throw from parsing or checking is counted and logged here so one bad datagram
                // never ends the receive loop.
                Accept(buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                _counters.Add(Counter.HandlerFailed);
                _log.Error("accept_failed", LogField.Of("error", ex.GetType().Name));
            }
        }

        // Reached only after the loop ends, so no new work is accepted while the handlers still
        // running are waited for.
        await DrainAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancels handlers before the socket closes, so none is left waiting on a reply it can no
        // longer send.
        _handlerStop.Cancel();
        _socket.Dispose();
        _handlerStop.Dispose();
    }

    // This method does no waiting: it parses, checks, and starts the handling.
    // Its caller is back at receiving in the time that takes, so the socket is never left unread.
    private void Accept(ReadOnlySpan<byte> datagram, IPEndPoint remote)
    {
        if (!_clients.TryFind(remote.Address, out var client))
        {
            _counters.Add(Counter.DroppedUnknownSource);
            return;
        }

        if (datagram.Length > RadiusPacket.MaxLength)
        {
            _counters.Add(Counter.DroppedOversized);
            return;
        }

        if (!RadiusPacket.TryParse(datagram, out var packet, out var error))
        {
            _counters.Add(Counter.DroppedMalformed);
            _log.Debug("packet_malformed", LogField.Of("client", client!.Name),
                LogField.Of("reason", error.ToString()), LogField.Of("octets", datagram.Length));
            return;
        }

        if (!_options.AcceptedCodes.Contains(packet.Code))
        {
            _counters.Add(Counter.DroppedUnsupportedCode);
            _log.Debug("packet_code_not_accepted", LogField.Of("client", client!.Name),
                LogField.Of("code", (uint)packet.Code));
            return;
        }

        // Increment first and undo on failure, so two receives can never both slip past the limit
        // between a read and a write.
        if (Interlocked.Increment(ref _inWork) > _options.PacketsInWork)
        {
            Interlocked.Decrement(ref _inWork);
            _counters.Add(Counter.DroppedOverloaded);
            return;
        }

        // The global slot is already taken here, so every refusal below must give it back before
        // returning.
        if (!client!.TryEnter(_options.PacketsInWorkPerClient, _options.Accounting))
        {
            Interlocked.Decrement(ref _inWork);
            _counters.Add(Counter.DroppedClientOverloaded);
            ClientOverloaded(client);
            return;
        }

        _counters.Add(Counter.Accepted);

        var request = new RadiusRequest(client, remote, packet, SendAsync);
        // The handler runs off the receive loop; HandleAsync releases both the client slot and the
        // global slot in its finally, so each accepted packet gives back exactly what it took.
        _ = Task.Run(() => HandleAsync(request));
    }

    /// <summary>
    /// Reports that a client has reached its limit of packets in work, at most once a minute per client.
    /// </summary>
    private void ClientOverloaded(RadiusClient client)
    {
        var now = Environment.TickCount64;
        // long.MinValue marks a client never reported; it is compared directly because subtracting
        // from it would overflow.
        var lastTime = _lastClientOverloaded.GetOrAdd(client, long.MinValue);

        if (lastTime == long.MinValue || now - lastTime >= WarnEveryMilliseconds)
        {
            // TryUpdate succeeds for one caller only when several race on the same old value, so
            // one warning is written per window.
            if (_lastClientOverloaded.TryUpdate(client, now, lastTime))
            {
                _log.Warn("client_overloaded",
                    LogField.Of("client", client.Name),
                    LogField.Of("port", LocalEndPoint.Port),
                    LogField.Of("limit", _options.PacketsInWorkPerClient),
                    LogField.Of("hint", "This gateway has its limit of packets in work "
                                        + "(limits.packetsInWorkPerClient); its packets are dropped until "
                                        + "some are done. A login that waits for the phone counts for that time."));
            }
        }
    }

    private async Task HandleAsync(RadiusRequest request)
    {
        try
        {
            await _handler.HandleAsync(request, _handlerToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_handlerToken.IsCancellationRequested)
        {
            // Cancelled on shutdown; there is no one to answer by now.
        }
        catch (Exception ex)
        {
            _counters.Add(Counter.HandlerFailed);
            _log.Error("handler_failed",
                LogField.Of("client", request.Client.Name),
                LogField.Of("id", request.Packet.Identifier),
                LogField.Of("error", ex.GetType().Name));
        }
        finally
        {
            request.Client.Exit(_options.Accounting);
            Interlocked.Decrement(ref _inWork);
        }
    }

    private async ValueTask SendAsync(ReadOnlyMemory<byte> reply, IPEndPoint remote, CancellationToken cancellationToken)
    {
        // A datagram that cannot be sent is not retried; the client sends again.
        await _socket.SendToAsync(reply, SocketFlags.None, remote, cancellationToken).ConfigureAwait(false);
        _counters.Add(Counter.RepliesSent);
    }

    /// <summary>
    /// Gives the handlers still running up to the drain timeout to end; what is still running after that
    /// is cancelled rather than answered late.
    /// </summary>
    private async Task DrainAsync()
    {
        var deadline = Environment.TickCount64 + (long)_options.DrainTimeout.TotalMilliseconds;

        // Polls every 20 ms; with a drain timeout of 0 the loop does not run and handlers are
        // cancelled at once.
        while (Volatile.Read(in _inWork) > 0 && Environment.TickCount64 < deadline)
        {
            await Task.Delay(20).ConfigureAwait(false);
        }

        // Handlers that miss the deadline see the token cancelled and end in HandleAsync's
        // cancellation catch without being counted as failures. A Dispose has cancelled them already,
        // and its source can no longer be cancelled.
        if (!_handlerToken.IsCancellationRequested)
        {
            await _handlerStop.CancelAsync().ConfigureAwait(false);
        }
    }
}
