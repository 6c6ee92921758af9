/*
 * Passes a gateway's Accounting-Request on to the accounting servers through a ServerExchange. The
 * exchange calls the nested question to build each datagram and to judge each reply. For each
 * server and identifier, the question rebuilds the request under that server's secret and hands
 * back the 16 bytes the reply must be checked against. A reply is taken only when its identifier
 * and code match and it verifies under the same secret. Proxy-State and Message-Authenticator are
 * then dropped, and the remaining attributes are wrapped in an AccountingAnswer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy.Accounting;

/// <summary>
/// Hands a gateway's Accounting-Request to our own accounting server and carries
/// whatever the first good answer to that server brought back. The request is built
/// anew under the server's secret; the answer must be signed with that secret to be
/// taken.
/// </summary>
public sealed class AccountingForwarder
{
    private readonly ServerExchange _exchange;

    public AccountingForwarder(AccountingServerOptions options, Counters counters, Log log, TimeProvider time,
        Func<string, CancellationToken, ValueTask<IPAddress[]>>? lookUp = null, int clients = 1)
    {
        ArgumentNullException.ThrowIfNull(options);
        _exchange = new ServerExchange(options, ServerExchangeNames.Accounting,
            counters, log, time, lookUp, clients);
    }

    public ValueTask<AccountingAnswer?> ForwardAsync(RadiusRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The gateway the request came from goes to the exchange with the question; a null result
        // is what the handler treats as no server having answered.
        return _exchange.AskAsync(new Question(request), request.Client, cancellationToken);
    }

    private sealed class Question : IServerQuestion<AccountingAnswer>
    {
        private readonly RadiusRequest _request;

        public Question(RadiusRequest request)
        {
            _request = request;
        }

        public bool TryBuild(RadiusServer server, byte identifier,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? datagram,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? authenticator,
            out AccountingAnswer? instead)
        {
            datagram = RadiusForwarding.BuildAccountingRequest(_request.Packet, identifier,
                server.Secret.Octets);
            // Bytes 4 to 19 of a RADIUS packet are its 16-byte Request Authenticator, and the
            // range 4..20 stops before its end, so this copy holds exactly those bytes for Read to
            // check the reply against.
            authenticator = datagram[4..20];
            instead = null;
            // Building cannot fail here, so instead stays null and the exchange always has a
            // datagram for this server.
            return true;
        }

        public ReplyRead Read(RadiusServer server, byte identifier,
            ReadOnlySpan<byte> authenticator, RadiusPacket reply, out AccountingAnswer? result)
        {
            result = null;
            // A different identifier, or any code other than Accounting-Response, means the
            // datagram is not this exchange's reply, which is reported apart from a failed
            // signature.
            if (reply.Identifier != identifier || reply.Code != RadiusCode.AccountingResponse)
            {
                return ReplyRead.NotTheReply;
            }

            // The check uses the authenticator of the datagram sent to this server and this
            // server's secret, not the gateway's.
            if (!RadiusCrypto.VerifyResponseAuthenticator(reply, authenticator, server.Secret.Octets))
            {
                return ReplyRead.NotVerified;
            }

            // Proxy-State and Message-Authenticator belong to this hop, not to the
            // gateway's; everything else is kept.
            var kept = new List<RadiusAttribute>(reply.Attributes.Count);
            foreach (var attribute in reply.Attributes)
            {
                if (attribute.Type is not (RadiusAttributeType.ProxyState or RadiusAttributeType.MessageAuthenticator))
                {
                    kept.Add(attribute);
                }
            }
            result = new AccountingAnswer(kept);
            return ReplyRead.Taken;
        }
    }
}
