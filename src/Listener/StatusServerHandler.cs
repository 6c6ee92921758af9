/*
 * Sits in front of another handler: Status-Server packets are answered here, and every other
 * packet goes to the handler given at construction. A Status-Server is answered only after these
 * checks pass: the client's own switch, the presence of a Message-Authenticator, its correctness
 * under the client's secret, and a per-client rate check. A failed check drops the packet, adds a
 * counter and logs a warning at most once a minute per client and event. The rate check keeps
 * per-client state under a lock that concurrent calls share, and it tells a repeat of a remembered
 * request from a new one.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Listener;

/// <summary>
/// Answers a gateway's Status-Server request itself and passes every other packet on to the next handler.
/// A request is answered only when the client allows it and it carries a valid Message-Authenticator;
/// an answer is one datagram.
/// </summary>
public sealed class StatusServerHandler : IRadiusHandler
{
    /// <summary>
    /// New requests, and separately repeats, answered per client in a second; more are dropped.
    /// </summary>
    public const int AnswersPerSecond = 10;

    /// <summary>
    /// Identifier and authenticator of the most recent answered requests remembered per client, so that a
    /// repeat is recognised as one.
    /// </summary>
    public const int PacketsRemembered = 256;

    private const int WarnEverySeconds = 60;

    private readonly IRadiusHandler _next;
    private readonly bool _accounting;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly TimeProvider _time;
    private readonly long _warnEveryTicks;
    /// <summary>
    /// One Answered entry per client, created at its first checked Status-Server and never removed;
    /// its contents are guarded by locking the entry itself.
    /// </summary>
    private readonly ConcurrentDictionary<RadiusClient, Answered> _answered = new();
    /// <summary>
    /// Last warning time per client and event name, so each kind of warning is throttled on its
    /// own.
    /// </summary>
    private readonly ConcurrentDictionary<(RadiusClient Client, string Event), long> _lastWarning = new();

    public StatusServerHandler(IRadiusHandler next, bool answerAccounting, Counters counters, Log log, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);

        _next = next;
        _accounting = answerAccounting;
        _counters = counters;
        _log = log;
        _time = time;
        // The interval is in TimeProvider timestamp units; at a frequency of 10,000,000 per second
        // it is 600,000,000.
        _warnEveryTicks = WarnEverySeconds * time.TimestampFrequency;
    }

    public ValueTask HandleAsync(RadiusRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        return request.Packet.Code == RadiusCode.StatusServer
            ? AnswerAsync(request, cancellationToken)
            : _next.HandleAsync(request, cancellationToken);
    }

    private async ValueTask AnswerAsync(RadiusRequest request, CancellationToken cancellationToken)
    {
        var packet = request.Packet;
        var client = request.Client;

        if (!client.StatusServer)
        {
            _counters.Add(Counter.StatusServerNotAnswered);
            _log.Debug("status_server_off", LogField.Of("client", client.Name));
            return;
        }

        if (!packet.TryGetAttribute(RadiusAttributeType.MessageAuthenticator, out _))
        {
            // A Status-Server without Message-Authenticator is what anything on the network can send;
            // an answer to it says that this address exists and answers RADIUS, which is not for everyone.
            _counters.Add(Counter.DroppedNoMessageAuthenticator);
            Warn(client, "status_server_not_signed",
                "A Status-Server is answered only with Message-Authenticator.");
            return;
        }

        if (!RadiusCrypto.VerifyRequestMessageAuthenticator(packet, client.Secret.Octets))
        {
            _counters.Add(Counter.DroppedBadMessageAuthenticator);
            Warn(client, "message_authenticator_wrong",
                "The secret here and on the gateway probably differ.");
            return;
        }

        var taken = Take(client, packet);

        if (taken == Taken.OverTheLimit)
        {
            _counters.Add(Counter.StatusServerNotAnswered);
            Warn(client, "status_server_limited",
                $"More than {AnswersPerSecond} Status-Server packets in a second from this client; "
                + "the rest are dropped.");
            return;
        }

        var answer = RadiusCrypto.BuildStatusAnswer(packet, _accounting, client.Secret.Octets);
        _counters.Add(Counter.StatusServerAnswered);

        _log.Debug(taken == Taken.Repeat ? "status_server_answered_again" : "status_server_answered",
            LogField.Of("client", client.Name), LogField.Of("id", packet.Identifier));

        await request.ReplyAsync(answer, cancellationToken).ConfigureAwait(false);
    }

    private Taken Take(RadiusClient client, RadiusPacket packet)
    {
        var answered = _answered.GetOrAdd(client, static _ => new Answered());
        // The key is the identifier plus the 16-octet authenticator read as one big-endian number,
        // so a resend with both unchanged matches an earlier answer.
        var key = (packet.Identifier, BinaryPrimitives.ReadUInt128BigEndian(packet.Authenticator.Span));
        var now = _time.GetTimestamp();

        lock (answered)
        {
            // Windows are fixed one-second buckets opened by the first packet after the last one
            // expired, not a sliding window. If a window opens at 0 s, a packet at 0.9 s falls in
            // it, and one at 1.1 s opens a new one.
            if (!answered.Started || now - answered.SecondStart >= _time.TimestampFrequency)
            {
                answered.Started = true;
                answered.SecondStart = now;
                answered.InTheSecond = 0;
                answered.RepeatsInTheSecond = 0;
            }

            // Repeats are counted only in RepeatsInTheSecond, so resends never use up the
            // allowance for new requests; an eleventh repeat within one second is dropped.
            if (answered.Packets.Contains(key))
            {
                return (++answered.RepeatsInTheSecond) > AnswersPerSecond ? Taken.OverTheLimit : Taken.Repeat;
            }

            // The count rises even for a rejected packet, and its key is not remembered, so a
            // later resend of it counts as new.
            if ((++answered.InTheSecond) > AnswersPerSecond)
            {
                return Taken.OverTheLimit;
            }

            // Order keeps keys in insertion order; at 256 the oldest is forgotten, which keeps
            // Packets and Order the same size.
            if (answered.Order.Count == PacketsRemembered)
            {
                answered.Packets.Remove(answered.Order.Dequeue());
            }

            answered.Packets.Add(key);
            answered.Order.Enqueue(key);
            return Taken.New;
        }
    }

    private void Warn(RadiusClient client, string eventName, string hint)
    {
        var now = _time.GetTimestamp();
        var key = (client, eventName);
        // long.MinValue marks a pair that has never been warned about; it is tested directly
        // because now - long.MinValue would overflow.
        var lastTime = _lastWarning.GetOrAdd(key, long.MinValue);

        if (lastTime == long.MinValue || now - lastTime >= _warnEveryTicks)
        {
            // Only the caller that still sees the old value succeeds, so concurrent callers log
            // one warning between them.
            if (_lastWarning.TryUpdate(key, now, lastTime))
            {
                _log.Warn(eventName, LogField.Of("client", client.Name), LogField.Of("hint", hint));
            }
        }
    }

    private enum Taken
    {
        New,
        Repeat,
        OverTheLimit
    }

    private sealed class Answered
    {
        public bool Started;
        public long SecondStart;
        public int InTheSecond;
        public int RepeatsInTheSecond;
        public HashSet<(byte Identifier, UInt128 Authenticator)> Packets { get; } = [];
        public Queue<(byte Identifier, UInt128 Authenticator)> Order { get; } = [];
    }
}
