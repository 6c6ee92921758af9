using System.Collections.Concurrent;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>Runs one RADIUS request through the decision.</summary>
public sealed class AuthenticationHandler : IRadiusHandler
{
    /// <summary>
    /// At most one warning per distinct thing per minute, so a
    /// misconfigured client cannot flood the log.
    /// </summary>
    private const long WarnEveryMilliseconds = 60000;

    public AuthenticationHandler(LoginTracker tracker, CredentialReader reader,
        Counters counters, Log log)
    {
        ArgumentNullException.ThrowIfNull(tracker);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);

        _tracker = tracker;
        _reader = reader;
        _counters = counters;
        _log = log;
    }

    public async ValueTask HandleAsync(RadiusRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var packet = request.Packet;
        var client = request.Client;


        // Anything but Access-Request: dropped. This is a
        // proxy that performs authentication, not an
        // accounting server or a status responder.
        if (packet.Code != RadiusCode.AccessRequest)
        {
            _counters.Add(Counter.DroppedUnsupportedCode);
            return;
        }

        // Message-Authenticator: verified when present, required
        // when configured or when the request carries EAP-Message.
        var hasVerifiedMessageAuthenticator = false;
        // Only a present attribute is verified; whether its absence is allowed is decided in the
        // branch below.
        if (packet.TryGetAttribute(RadiusAttributeType.MessageAuthenticator, out _))
        {
            if (!RadiusCrypto.VerifyRequestMessageAuthenticator(packet, client.Secret.Octets))
            {
                _counters.Add(Counter.DroppedBadMessageAuthenticator);
                Warn(client, "message_authenticator_wrong",
                    "The secret here and on the gateway probably differ.");
                return;
            }

            hasVerifiedMessageAuthenticator = true;
        }
        else if (client.RequireMessageAuthenticator
                 || packet.TryGetAttribute(RadiusAttributeType.EapMessage, out _))
        {
            _counters.Add(Counter.DroppedNoMessageAuthenticator);
            Warn(client, "message_authenticator_missing",
                "Turn on Message-Authenticator on the gateway, or set requireMessageAuthenticator to false for this client.");
            return;
        }

        // Before continuing rather than after: a reply too long for
        // a packet can never be sent, and parsing and running a
        // login whose answer will only ever fail to send is work
        // with a timeout attached.
        if (RadiusCrypto.MinimumReplyLength(packet) > RadiusPacket.MaxLength)
        {
            _counters.Add(Counter.DroppedUnanswerable);
            return;
        }

        // A null result from the reader means the request carries no usable user name.
        if (_reader.Read(packet, client.Secret) is not { } credentials)
        {
            // Reject, not a reply that leads the gateway
            // to try again or to fall back to other
            // methods.
            _counters.Add(Counter.RejectedNoUserName);
            _counters.Add(Counter.AccessRejects);
            await request.ReplyAsync(
                    RadiusCrypto.BuildReply(RadiusCode.AccessReject, packet,
                        [], client.Secret.Octets),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The marker is only looked for when the client has the download enabled, so other clients
        // never pay for the scan.
        var isAclDownload = client.CiscoAclDownload && CiscoAclDownload.IsMarked(packet);
        if (isAclDownload && !hasVerifiedMessageAuthenticator)
        {
            // An unsigned request cannot prove where the marker came
            // from. A marked gateway request arrives without
            // Message-Authenticator only when the client configuration
            // above is switched off — and that setting is what should
            // have said no.
            isAclDownload = false;
            _counters.Add(Counter.GatewayRequestsNotSigned);
            Warn(client, "gateway_request_not_signed",
                "A request marked as an access-list download came without Message-Authenticator and is handled as a login.");
        }

        // Only Access-Requests that pass every check above reach the tracker.
        await _tracker.HandleAsync(request, credentials, isAclDownload, cancellationToken)
            .ConfigureAwait(false);
    }

    private void Warn(RadiusClient client, string eventName, string hint)
    {
        // TickCount64 is monotonic, so changing the wall clock cannot silence warnings or start a
        // flood of them.
        var now = Environment.TickCount64;
        var key = (client, eventName);

        // MinValue marks a key that has never warned, so its first warning always gets through.
        var last = _lastWarning.GetOrAdd(key, long.MinValue);
        // Subtraction on the tick counter stays correct while the process runs; overflow is not a
        // concern in practice.
        if (last != long.MinValue && now - last < WarnEveryMilliseconds) return;

        // One caller per minute per key is enough; a
        // concurrent warning about the same thing
        // losing the race is fine.
        if (_lastWarning.TryUpdate(key, now, last))
        {
            _log.Warn(eventName, LogField.Of("client", client.Name), LogField.Of("hint", hint));
        }
    }

    private readonly LoginTracker _tracker;
    private readonly CredentialReader _reader;
    private readonly Counters _counters;
    private readonly Log _log;
    /// <summary>
    /// One entry per client and event pair; nothing here removes entries, so the count stays
    /// bounded by clients times event names.
    /// </summary>
    private readonly ConcurrentDictionary<(RadiusClient Client, string Event), long> _lastWarning = new();
}
