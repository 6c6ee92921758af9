using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using Lock = System.Threading.Lock;

namespace Ixrivex.AuthProxy.Accounting;

/// <summary>
/// Takes what a gateway adds to its accounts and puts the same question to our own
/// accounting server, answering the gateway with what that server sent back.
///
/// Two things keep a gateway's retransmissions from starting the work again:
/// <list type="bullet">
/// <item>An identical arrival is answered again from the kept answer, and one whose
/// answer is still being waited for is ignored, so either kind of retransmission runs
/// the work at most once.</item>
/// <item>Only an answer that could be sent is kept: when the server gave none, the
/// arrival gets no answer at all and the gateway retransmits its request.</item>
/// </list>
/// </summary>
public sealed class AccountingHandler : IRadiusHandler
{
    /// <summary>At most once a minute per gateway for each warning.</summary>
    private const int WarnEverySeconds = 60;

    private readonly AccountingForwarder? _forwarder;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly TimeProvider _time;
    private readonly long _keepTicks;
    private readonly int _maxKept;
    private readonly long _warnEveryTicks;
    private readonly Lock _gate = new();
    private readonly HashSet<RequestKey> _inWork = [];
    private readonly Dictionary<RequestKey, Kept> _answered = [];
    private readonly Queue<(RequestKey Key, long Until)> _order = new();
    private readonly ConcurrentDictionary<RadiusClient, long> _lastWarning = new();

    /// <remarks>
    /// <paramref name="forwarder"/> may be <c>null</c>, and then no forwarding is
    /// attempted at all: every request is answered with an empty Accounting-Response.
    /// </remarks>
    public AccountingHandler(AccountingOptions options, AccountingForwarder? forwarder,
        Counters counters, Log log, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);
        // A zero cache time would forget answers at once, and zero kept answers would leave Keep
        // with nothing it could hold.
        if (options.ReplyCacheTime <= TimeSpan.Zero || options.MaxRepliesKept < 1)
        {
            throw new ArgumentException(
                "The time and the number of kept responses must be positive.", nameof(options));
        }

        _forwarder = forwarder;
        _counters = counters;
        _log = log;
        _time = time;
        // The cache time is turned into timestamp ticks: 30 seconds at a frequency of 10,000,000
        // gives 300,000,000 ticks.
        _keepTicks = (long)(options.ReplyCacheTime.TotalSeconds * time.TimestampFrequency);
        _maxKept = options.MaxRepliesKept;
        _warnEveryTicks = WarnEverySeconds * time.TimestampFrequency;
    }

    public async ValueTask HandleAsync(RadiusRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var packet = request.Packet;
        var client = request.Client;

        if (packet.Code != RadiusCode.AccountingRequest)
        {
            _counters.Add(Counter.DroppedUnsupportedCode);
            return;
        }

        // A request whose authenticator does not verify under the gateway's secret is dropped
        // unanswered, and is never cached.
        if (!RadiusCrypto.VerifyAccountingRequest(packet, client.Secret.Octets))
        {
            _counters.Add(Counter.AccountingDroppedBadAuthenticator);
            Warn(client, "accounting_authenticator_wrong",
                "The secret here and on the gateway probably differ.");
            return;
        }

        // The 16-byte authenticator is folded into one UInt128 so the key compares by value.
        var key = new RequestKey(client, request.Remote, packet.Identifier,
            BinaryPrimitives.ReadUInt128BigEndian(packet.Authenticator.Span));
        var now = _time.GetTimestamp();
        byte[]? kept = null;
        var inWork = false;
        using (_gate.EnterScope())
        {
            // Expired answers are cleared before the lookup, so an answer past its time is never
            // resent.
            Forget(now);
            if (_answered.TryGetValue(key, out var record))
            {
                kept = record.Response;
            }
            else
            {
                // Add fails only when the same key is already being worked on, which marks this
                // arrival as a duplicate.
                inWork = !_inWork.Add(key);
            }
        }

        if (kept is not null)
        {
            _counters.Add(Counter.AccountingResponsesResent);
            await request.ReplyAsync(kept, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (inWork)
        {
            _counters.Add(Counter.AccountingDuplicatesIgnored);
            return;
        }

        _counters.Add(Counter.AccountingRequests);
        byte[]? response = null;
        try
        {
            response = await AnswerAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            using (_gate.EnterScope())
            {
                _inWork.Remove(key);
                // A null answer is never kept, so the next retransmission is forwarded again.
                if (response is not null)
                {
                    Keep(key, response);
                }
            }
        }

        if (response is not null)
        {
            _counters.Add(Counter.AccountingResponses);
            await request.ReplyAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The answer owed to the gateway, or <c>null</c> when the accounting server
    /// gave none, which is logged rather than fabricated.</summary>
    private async ValueTask<byte[]?> AnswerAsync(RadiusRequest request,
        CancellationToken cancellationToken)
    {
        var packet = request.Packet;
        var client = request.Client;

        if (_forwarder is null)
        {
            return RadiusCrypto.BuildAccountingResponse(packet,
                Array.Empty<RadiusAttribute>(), client.Secret.Octets);
        }

        var answer = await _forwarder.ForwardAsync(request, cancellationToken).ConfigureAwait(false);
        if (answer is null)
        {
            // No server answered: the gateway gets no answer either and retransmits.
            _counters.Add(Counter.AccountingNoAnswer);
            _log.Debug("accounting_no_answer", LogField.Of("client", client.Name),
                LogField.Of("id", packet.Identifier));
            return null;
        }

        var attributes = answer.Attributes;
        // An answer that would not fit into one RADIUS packet is sent without the
        // server's attributes.
        if (RadiusCrypto.AccountingResponseLength(packet, attributes) > RadiusPacket.MaxLength)
        {
            _log.Warn("accounting_response_attributes_left_out", LogField.Of("client", client.Name));
            attributes = [];
        }

        return RadiusCrypto.BuildAccountingResponse(packet, attributes, client.Secret.Octets);
    }

    /// <summary>Forgets answers whose time has gone by. An answer kept again after its
    /// queue entry was made is only removed by its own, later entry.</summary>
    private void Forget(long now)
    {
        // The queue is in order of expiry because every entry gets the same keep time, so the scan
        // can stop at the first entry still due.
        while (_order.TryPeek(out var age) && age.Until <= now)
        {
            _order.Dequeue();
            if (_answered.TryGetValue(age.Key, out var record) && record.Until == age.Until)
            {
                _answered.Remove(age.Key);
            }
        }
    }

    /// <summary>Keeps an answer a retransmission should be answered from, up to
    /// <see cref="AccountingOptions.MaxRepliesKept"/> - evicting the soonest-due ones
    /// rather than refusing, so the newest answer is the one kept.</summary>
    private void Keep(RequestKey key, byte[] response)
    {
        // The loop also ends when the queue is empty, so a full dictionary can never keep it
        // running forever.
        while (_answered.Count >= _maxKept && _order.TryDequeue(out var age))
        {
            // The entry may have been answered again since, which is why a queued age
            // is only ever removed when it is still the one on file.
            if (_answered.TryGetValue(age.Key, out var record) && record.Until == age.Until)
            {
                _answered.Remove(age.Key);
            }
        }

        var until = _time.GetTimestamp() + _keepTicks;
        _answered[key] = new Kept(response, until);
        _order.Enqueue((key, until));
    }

    /// <summary>First at once, then nothing until a minute has gone by - which is how a
    /// misconfigured gateway is heard rather than logged thousands of times over.</summary>
    private void Warn(RadiusClient client, string eventName, string hint)
    {
        var now = _time.GetTimestamp();
        // long.MinValue marks a gateway never warned, so its first warning is always logged.
        var last = _lastWarning.GetOrAdd(client, long.MinValue);
        if (last == long.MinValue || now - last >= _warnEveryTicks)
        {
            // Only one caller is told "yes" when two race for the same client.
            if (_lastWarning.TryUpdate(client, now, last))
            {
                _log.Warn(eventName, LogField.Of("client", client.Name), LogField.Of("hint", hint));
            }
        }
    }

    /// <summary>Everything that has to match for an arrival to be the same question asked
    /// again: the same client and address, the same identifier and the same request
    /// authenticator.</summary>
    private readonly record struct RequestKey(RadiusClient Client, IPEndPoint Remote,
        byte Identifier, UInt128 Authenticator);

    /// <summary>
    /// Until is the timestamp after which the answer is forgotten; it ties each queue entry to the
    /// record it was made for.
    /// </summary>
    private readonly record struct Kept(byte[] Response, long Until);
}
