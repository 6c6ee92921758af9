/*
 * Pairs each of the two kinds of server exchange, password checks and accounting, with the
 * counters it counts on and the log event names it writes. The private constructor builds all
 * eight event names from one prefix, and the required init properties make each instance's
 * initializer set all thirteen counters. The two instances differ only in prefix and in which
 * counter each property points at.
 */
using Ixrivex.AuthProxy.Diagnostics;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>The counters and log events of one kind of exchange with servers.</summary>
internal sealed class ServerExchangeNames
{
    /// <summary>
    /// Each drop reason has a counter of its own here, and the prefix gives event names such as
    /// server_reply_dropped.
    /// </summary>
    public static ServerExchangeNames PasswordCheck { get; } = new("server")
    {
        Requests = Counter.ServerRequests,
        RequestsResent = Counter.ServerRequestsResent,
        Replies = Counter.ServerReplies,
        NoAnswer = Counter.ServerNoAnswer,
        DroppedWrongSource = Counter.ServerDroppedWrongSource,
        DroppedMalformed = Counter.ServerDroppedMalformed,
        DroppedUnexpected = Counter.ServerDroppedUnexpected,
        DroppedNotVerified = Counter.ServerDroppedNotVerified,
        DroppedNoMessageAuthenticator = Counter.ServerDroppedNoMessageAuthenticator,
        RequestsRefused = Counter.ServerRequestsRefused,
        RequestsRefusedClient = Counter.ServerRequestsRefusedClient,
        SocketErrors = Counter.ServerSocketErrors,
        NamesNotResolved = Counter.ServerNamesNotResolved,
    };

    /// <summary>An accounting server's drops other than a wrong signature share one counter.</summary>
    public static ServerExchangeNames Accounting { get; } = new("accounting_server")
    {
        Requests = Counter.AccountingServerRequests,
        RequestsResent = Counter.AccountingServerRequestsResent,
        Replies = Counter.AccountingServerReplies,
        NoAnswer = Counter.AccountingServerNoAnswer,
        DroppedWrongSource = Counter.AccountingServerDropped,
        DroppedMalformed = Counter.AccountingServerDropped,
        DroppedUnexpected = Counter.AccountingServerDropped,
        DroppedNotVerified = Counter.AccountingServerDroppedNotVerified,
        DroppedNoMessageAuthenticator = Counter.AccountingServerDropped,
        RequestsRefused = Counter.AccountingServerRequestsRefused,
        RequestsRefusedClient = Counter.AccountingServerRequestsRefusedClient,
        SocketErrors = Counter.AccountingServerSocketErrors,
        NamesNotResolved = Counter.AccountingServerNamesNotResolved,
    };

    /// <summary>
    /// Private, so PasswordCheck and Accounting are the only instances, and the prefix starts every
    /// event name.
    /// </summary>
    private ServerExchangeNames(string prefix)
    {
        // The prefix followed by a fixed suffix: for Accounting this gives
        // accounting_server_requests_refused.
        RequestsRefusedEvent = prefix + "_requests_refused";
        ReplyNoMessageAuthenticator = prefix + "_reply_no_message_authenticator";
        ReplyNotVerified = prefix + "_reply_not_verified";
        ReplyDropped = prefix + "_reply_dropped";
        Answering = prefix + "_answering";
        NotAnswering = prefix + "_not_answering";
        LookupFailed = prefix + "_lookup_failed";
        SocketError = prefix + "_socket_error";
    }

    /// <summary>
    /// Required with init, so an initializer that leaves out any counter does not compile, and no
    /// counter changes after construction.
    /// </summary>
    public required Counter Requests { get; init; }
    public required Counter RequestsResent { get; init; }
    public required Counter Replies { get; init; }
    public required Counter NoAnswer { get; init; }
    public required Counter DroppedWrongSource { get; init; }
    public required Counter DroppedMalformed { get; init; }
    public required Counter DroppedUnexpected { get; init; }
    public required Counter DroppedNotVerified { get; init; }
    public required Counter DroppedNoMessageAuthenticator { get; init; }
    public required Counter RequestsRefused { get; init; }
    public required Counter RequestsRefusedClient { get; init; }
    public required Counter SocketErrors { get; init; }
    public required Counter NamesNotResolved { get; init; }

    /// <summary>
    /// Set once in the constructor from the prefix, unlike the counters, which the initializers
    /// choose.
    /// </summary>
    public string RequestsRefusedEvent { get; }
    public string ReplyNoMessageAuthenticator { get; }
    public string ReplyNotVerified { get; }
    public string ReplyDropped { get; }
    public string Answering { get; }
    public string NotAnswering { get; }
    public string LookupFailed { get; }
    public string SocketError { get; }
}
