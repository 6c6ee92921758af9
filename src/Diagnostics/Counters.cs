/*
 * Counts events in a fixed row of long tallies, one slot per Counter value, found by casting the
 * Counter to int. Name reads the printed name at the same index, Add and Get touch one slot
 * atomically, and Snapshot copies every slot. No call order is needed, and no slot is ever reset.
 */
using System.Threading;

namespace Ixrivex.AuthProxy.Diagnostics;

/// <summary>
/// Interlocked tallies for the things worth counting in aggregate. Individual requests are covered
/// by <see cref="Log"/>; these answer "how many" questions. Safe for any number of threads.
/// </summary>
public sealed class Counters
{
    /// <summary>
    /// Position is the mapping: entry i names the Counter whose value is i, so (Counter)0 prints as
    /// "received". Inserting or reordering entries here changes the name of every value after the
    /// change.
    /// </summary>
    private static readonly string[] Names =
    [
        "received",
        "dropped_unknown_source",
        "dropped_oversized",
        "dropped_malformed",
        "dropped_unsupported_code",
        "dropped_overloaded",
        "dropped_client_overloaded",
        "accepted",
        "handler_failed",
        "replies_sent",
        "receive_errors",
        "dropped_bad_message_authenticator",
        "dropped_no_message_authenticator",
        "dropped_unanswerable",
        "duplicates_ignored",
        "replies_resent",
        "rejected_no_user_name",
        "password_rejected",
        "password_check_no_answer",
        "gateway_requests_passed",
        "gateway_requests_not_signed",
        "server_requests",
        "server_requests_resent",
        "server_replies",
        "server_no_answer",
        "server_dropped_wrong_source",
        "server_dropped_malformed",
        "server_dropped_unexpected",
        "server_dropped_not_verified",
        "server_dropped_no_message_authenticator",
        "server_replies_unusable",
        "server_requests_too_long",
        "server_requests_refused",
        "server_requests_refused_client",
        "server_socket_errors",
        "server_names_not_resolved",
        "pushes_started",
        "push_limited",
        "logins_user_unknown",
        "logins_user_lookup_failed",
        "api_requests",
        "api_failures",
        "approvals_withdrawn",
        "approvals_not_withdrawn",
        "logins_approved",
        "logins_denied",
        "logins_expired",
        "logins_failed",
        "login_results_reused",
        "login_requests_let_go",
        "access_accepts",
        "access_rejects",
        "access_challenges",
        "accounting_requests",
        "accounting_dropped_bad_authenticator",
        "accounting_duplicates_ignored",
        "accounting_responses",
        "accounting_responses_resent",
        "accounting_no_answer",
        "accounting_server_requests",
        "accounting_server_requests_resent",
        "accounting_server_replies",
        "accounting_server_no_answer",
        "accounting_server_dropped",
        "accounting_server_dropped_not_verified",
        "accounting_server_requests_refused",
        "accounting_server_requests_refused_client",
        "accounting_server_socket_errors",
        "accounting_server_names_not_resolved",
        "status_server_answered",
        "status_server_not_answered",
    ];

    /// <summary>
    /// Sized from Names, so the names, the slots and Count always agree. A Counter value outside
    /// that range makes Name, Add and Get throw IndexOutOfRangeException.
    /// </summary>
    private readonly long[] _values = new long[Names.Length];

    public static int Count => Names.Length;

    public static string Name(Counter counter)
        => Names[(int)counter];

    /// <summary>
    /// Interlocked.Increment keeps concurrent adds from losing updates. At long.MaxValue it wraps
    /// to long.MinValue rather than throwing.
    /// </summary>
    public void Add(Counter counter)
        => Interlocked.Increment(ref _values[(int)counter]);

    /// <summary>
    /// Interlocked.Read returns a whole 64-bit value even in a 32-bit process, where a plain read
    /// could tear.
    /// </summary>
    public long Get(Counter counter)
        => Interlocked.Read(ref _values[(int)counter]);

    public long[] Snapshot()
    {
        var snapshot = new long[_values.Length];
        // Each slot is read atomically, but not all of them at once. A packet received and
        // accepted after slot 0 is read but before slot 7 is read leaves accepted one ahead of
        // received in the copy.
        for (var i = 0; i < snapshot.Length; i++)
            snapshot[i] = Interlocked.Read(ref _values[i]);

        return snapshot;
    }
}
