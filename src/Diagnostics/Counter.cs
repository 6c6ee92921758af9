namespace Ixrivex.AuthProxy.Diagnostics;

/// <summary>The outcomes the proxy counts.</summary>
public enum Counter
{
    /// <summary>
    /// The counters before RejectedNoUserName are kept by the listener, for every kind of request.
    /// </summary>
    Received,
    DroppedUnknownSource,
    DroppedOversized,
    DroppedMalformed,
    DroppedUnsupportedCode,
    DroppedOverloaded,

    /// <summary>One gateway over its own share of the requests in work, with the
    /// listener as a whole still under its limit.</summary>
    DroppedClientOverloaded,
    Accepted,
    HandlerFailed,
    RepliesSent,
    ReceiveErrors,
    DroppedBadMessageAuthenticator,
    DroppedNoMessageAuthenticator,

    /// <summary>An arrival no handler answered.</summary>
    DroppedUnanswerable,

    /// <summary>A retransmission of a request whose answer is still being worked on.</summary>
    DuplicatesIgnored,

    /// <summary>The same request answered again from the kept copy
    /// instead of being asked once more.</summary>
    RepliesResent,
    RejectedNoUserName,
    PasswordRejected,
    PasswordCheckNoAnswer,
    GatewayRequestsPassed,
    GatewayRequestsNotSigned,

    /// <summary>A forwarded request actually sent to a server.</summary>
    ServerRequests,

    /// <summary>A copy retransmitted while its answer was still wanted.</summary>
    ServerRequestsResent,

    /// <summary>Any reply taken and used.</summary>
    ServerReplies,

    /// <summary>A server that never answered in time.</summary>
    ServerNoAnswer,
    ServerDroppedWrongSource,
    ServerDroppedMalformed,
    ServerDroppedUnexpected,
    ServerDroppedNotVerified,
    ServerDroppedNoMessageAuthenticator,
    ServerRepliesUnusable,
    ServerRequestsTooLong,
    ServerRequestsRefused,
    ServerRequestsRefusedClient,

    /// <summary>The send itself failed - a network gone, never a server's no-answer.</summary>
    ServerSocketErrors,

    /// <summary>An exchange that went unasked because its configured server name did
    /// not resolve to any address.</summary>
    ServerNamesNotResolved,
    PushesStarted,
    PushLimited,
    LoginsUserUnknown,
    LoginsUserLookupFailed,
    ApiRequests,
    ApiFailures,
    ApprovalsWithdrawn,
    ApprovalsNotWithdrawn,
    LoginsApproved,
    LoginsDenied,
    LoginsExpired,
    LoginsFailed,
    LoginResultsReused,
    LoginRequestsLetGo,
    AccessAccepts,
    AccessRejects,
    AccessChallenges,

    /// <summary>Gateway-origin Accounting-Requests, received.</summary>
    AccountingRequests,
    AccountingDroppedBadAuthenticator,

    /// <summary>A retransmission ignored while its answer was still coming.</summary>
    AccountingDuplicatesIgnored,

    /// <summary>Accounting-Responses sent to gateways.</summary>
    AccountingResponses,
    AccountingResponsesResent,

    /// <summary>Accounting-Requests left unanswered because no accounting server
    /// answered.</summary>
    AccountingNoAnswer,
    /// <summary>
    /// These count the exchanges with the accounting servers, kept apart from the login servers'
    /// Server counters.
    /// </summary>
    AccountingServerRequests,
    AccountingServerRequestsResent,
    AccountingServerReplies,
    AccountingServerNoAnswer,
    AccountingServerDropped,
    AccountingServerDroppedNotVerified,
    AccountingServerRequestsRefused,
    AccountingServerRequestsRefusedClient,
    AccountingServerSocketErrors,
    AccountingServerNamesNotResolved,
    StatusServerAnswered,
    StatusServerNotAnswered,
}
