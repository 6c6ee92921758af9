using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>Checks a client's password by forwarding its request to the configured RADIUS servers and relaying their verdict.</summary>
public sealed class ServerPasswordCheck : IPasswordCheck
{
    /// <summary>The longest RADIUS packet a translated reply may come to.</summary>
    private const int MaximumPacketLength = 4096;

    private readonly Counters _counters;
    private readonly Log _log;
    private readonly ServerExchange _exchange;

    public ServerPasswordCheck(PasswordCheckOptions options, Counters counters, Log log, TimeProvider time,
        Func<string, CancellationToken, ValueTask<IPAddress[]>>? lookUp = null,
        int clients = 1)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);
        _counters = counters;
        _log = log;
        _exchange = new ServerExchange(options, ServerExchangeNames.PasswordCheck, counters, log, time, lookUp, clients);
    }

    /// <summary>The most requests one client may have in the server exchange at once.</summary>
    public int RequestsPerClient => _exchange.RequestsPerClient;

    /// <summary>The verdict the servers give on the request, or no answer when none of them gave one.</summary>
    public async ValueTask<PasswordCheckResult> CheckAsync(RadiusRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null from the exchange means no server gave a taken reply; it becomes NoAnswer rather
        // than a refusal.
        return await _exchange.AskAsync(new Question(this, request), request.Client, cancellationToken)
                   .ConfigureAwait(false) ?? PasswordCheckResult.NoAnswer;
    }

    /// <summary>The client's request as it is put to a server of the exchange.</summary>
    private sealed class Question : IServerQuestion<PasswordCheckResult>
    {
        private readonly ServerPasswordCheck _owner;
        private readonly RadiusRequest _request;

        public Question(ServerPasswordCheck owner, RadiusRequest request)
        {
            _owner = owner;
            _request = request;
        }

        /// <summary>Builds the request to the server with its identifier and a random authenticator, or refuses when the
        /// forwarded request would not fit in a RADIUS packet.</summary>
        public bool TryBuild(RadiusServer server, byte identifier, [NotNullWhen(true)] out byte[]? datagram, [NotNullWhen(true)] out byte[]? authenticator, out PasswordCheckResult? instead)
        {
            // A fresh random authenticator per build; Read verifies the reply against this same
            // value, so it must be the one sent.
            authenticator = RandomNumberGenerator.GetBytes(16);
            instead = null;
            // The request is re-signed from the client's secret to the server's secret, so both
            // secrets are needed here.
            if (RadiusForwarding.TryBuildRequest(_request.Packet, _request.Client.Secret.Octets, identifier, authenticator,
                    server.Secret.Octets, out datagram))
                return true;

            _owner._counters.Add(Counter.ServerRequestsTooLong);
            _owner._log.Warn("server_request_too_long",
                LogField.Of("server", server.Name), LogField.Of("client", _request.Client.Name));
            // An oversized request gets a refusal instead of being sent, so the client is still
            // answered.
            instead = PasswordCheckResult.Refused;
            return false;
        }

        /// <summary>The verdict in the server's reply, or the reason the reply is not taken: a wrong identifier or code, a failed
        /// integrity check, or a missing message authenticator. A reply whose translated attributes are too long or malformed is
        /// taken as a refusal.</summary>
        public ReplyRead Read(RadiusServer server, byte identifier, ReadOnlySpan<byte> authenticator,
            RadiusPacket reply, out PasswordCheckResult? result)
        {
            result = null;
            // Only the three Access reply codes answer a password check; any other code, or
            // another identifier, is treated as not this reply.
            if (reply.Identifier != identifier || (reply.Code != RadiusCode.AccessAccept && reply.Code != RadiusCode.AccessReject && reply.Code != RadiusCode.AccessChallenge))
                return ReplyRead.NotTheReply;
            switch (RadiusCrypto.VerifyReply(reply, authenticator, server.Secret.Octets, server.RequireMessageAuthenticator))
            {
                case ReplyCheck.Ok:
                    break;
                case ReplyCheck.MissingMessageAuthenticator:
                    return ReplyRead.NoMessageAuthenticator;
                default:
                    return ReplyRead.NotVerified;
            }

            // The server's Message-Authenticator and Proxy-State attributes are not passed on to the client.
            var kept = new List<RadiusAttribute>(reply.Attributes.Count);
            // The count starts from the reply's fixed size for this request; each kept attribute
            // then adds its two header octets plus its value, so a 10-octet value adds 12.
            int length = RadiusCrypto.MinimumReplyLength(_request.Packet);
            foreach (RadiusAttribute attribute in reply.Attributes)
                if (attribute.Type != RadiusAttributeType.ProxyState && attribute.Type != RadiusAttributeType.MessageAuthenticator)
                {
                    kept.Add(attribute);
                    // Only kept attributes count, since the dropped Proxy-State and
                    // Message-Authenticator are not relayed.
                    length += 2 + attribute.Value.Length;
                }

            // The length is checked before translation so an oversized reply is refused without
            // re-hiding attributes.
            if (length > MaximumPacketLength
                || !RadiusForwarding.TryTranslateAttributes(kept, authenticator, server.Secret.Octets, _request.Packet.Authenticator.Span,
                    _request.Client.Secret.Octets, out List<RadiusAttribute>? translated))
            {
                _owner._counters.Add(Counter.ServerRepliesUnusable);
                _owner._log.Warn("server_reply_unusable", LogField.Of("server", server.Name),
                    LogField.Of("client", _request.Client.Name),
                    LogField.Of("reason", length > MaximumPacketLength ? "too_long" : "hidden_attribute_malformed"));
                result = PasswordCheckResult.Refused;
                // Taken with a refusal, so a verified but unusable reply ends the exchange instead
                // of waiting on another server.
                return ReplyRead.Taken;
            }

            // Any code other than Accept or Challenge reaching here is AccessReject, as the
            // earlier check allows no others.
            PasswordVerdict verdict = reply.Code switch
            {
                RadiusCode.AccessAccept => PasswordVerdict.Accept,
                RadiusCode.AccessChallenge => PasswordVerdict.Challenge,
                _ => PasswordVerdict.Reject,
            };
            result = new PasswordCheckResult(verdict, translated);
            return ReplyRead.Taken;
        }
    }
}
