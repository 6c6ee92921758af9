/*
 * Answers RADIUS Access-Requests so that each login is decided only once. The first request of a
 * login runs DecideAsync: the password check, then a pass-through for ACL downloads, reuse of a
 * recent approval, a user lookup, a per-user push limit and the push itself. The verdict is placed
 * on a TaskCompletionSource that later requests of the same login await, and each request gets a
 * reply built for its own authenticator. Built replies are cached under the request key so that
 * retransmissions are answered again with the same bytes. All shared collections are changed only
 * under _gate, which is never held across an await.
 */
using System.Buffers.Binary;
using System.Net;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// Runs the logins: the password is checked at the servers, then the user is asked to approve on
/// the phone, and the gateway gets the verdict. A login is one client, user name and credential
/// fingerprint; the gateway's retransmissions and repeated requests of one login run it once.
/// </summary>
public sealed class LoginTracker
{
    private readonly LoginOptions _options;
    private readonly IPasswordCheck _passwordCheck;
    private readonly IApproval _approval;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly TimeProvider _time;
    /// <summary>
    /// The reply cache time in TimeProvider ticks. It also bounds how long a new request may join a
    /// login still in work.
    /// </summary>
    private readonly long _replyCacheTicks;
    private readonly long _minuteTicks;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keys of requests now being answered; a second arrival of the same key is dropped.
    /// </summary>
    private readonly HashSet<RequestKey> _inWork = [];
    /// <summary>
    /// Logins in work, by client, user name and fingerprint; an entry is removed when its verdict
    /// is reached.
    /// </summary>
    private readonly Dictionary<LoginKey, Login> _logins = [];
    private readonly Keeper<RequestKey, byte[]> _replies;
    /// <summary>
    /// Keyed by user name and fingerprint only, so an approval at one client can be reused from
    /// another.
    /// </summary>
    private readonly Keeper<(string UserName, CredentialFingerprint Fingerprint), bool> _approved;
    /// <summary>
    /// Per-user push counts within the last minute, case-insensitive. _pushOrder holds each push's
    /// time, oldest first.
    /// </summary>
    private readonly Dictionary<string, int> _pushes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<(string UserName, long At)> _pushOrder = new();
    /// <summary>
    /// Incremented once per approval to give it a distinct id.
    /// </summary>
    private long _lastLoginId;
    /// <summary>
    /// Changed with Interlocked and read by WaitForApprovalsAsync.
    /// </summary>
    private int _approvalsRunning;

    public LoginTracker(LoginOptions options, IPasswordCheck passwordCheck, IApproval approval, Counters counters,
        Log log, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(passwordCheck);
        ArgumentNullException.ThrowIfNull(approval);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);

        _options = options;
        _passwordCheck = passwordCheck;
        _approval = approval;
        _counters = counters;
        _log = log;
        _time = time;
        // A ReplyCacheTime of 30 s at a frequency of 1,000,000 gives 30,000,000 ticks.
        _replyCacheTicks = (long)(options.ReplyCacheTime.TotalSeconds * time.TimestampFrequency);
        _minuteTicks = 60 * time.TimestampFrequency;
        _replies = new(_replyCacheTicks, options.MaxCachedReplies);
        // bounded as the replies are
        _approved = new((long)(options.ApprovalReuseTime.TotalSeconds * time.TimestampFrequency), options.MaxCachedReplies);
    }

    /// <summary>Answers one Access-Request that has passed the listener's and the handler's checks.</summary>
    public async ValueTask HandleAsync(RadiusRequest request, Credentials credentials, bool isAclDownload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credentials);

        var packet = request.Packet;
        // The authenticator is read as one 128-bit number. A retransmission, with the same
        // identifier and authenticator from the same endpoint, gets the same key; a new request
        // does not.
        var key = new RequestKey(request.Client, request.Remote, packet.Identifier,
            BinaryPrimitives.ReadUInt128BigEndian(packet.Authenticator.Span));
        var loginKey = new LoginKey(request.Client, credentials.UserName, credentials.Fingerprint);
        byte[]? kept = null;
        Login? login = null;
        var first = false;
        var letGo = false;
        using (_gate.EnterScope())
        {
            var now = _time.GetTimestamp();
            // The checks run in this order: a cached reply is resent, then a retransmission of a
            // request in work is dropped, then the request joins a recent login or starts a new
            // one.
            if (_replies.TryGet(key, now, out kept))
            {
                // answered already: the reply is sent again below
            }
            else if (!_inWork.Add(key))
            {
                // a retransmission of a request still in work
            }
            else if (_logins.TryGetValue(loginKey, out login) && now - login.Started < _replyCacheTicks)
            {
                // With MaxRequestsPerLogin at 3, the first request and two more wait for the
                // verdict. A fourth is dropped and counted as let go.
                if (login.Requests < _options.MaxRequestsPerLogin)
                    login.Requests++;
                else
                {
                    // No reply will be built for this request, so it must not stay in work.
                    _inWork.Remove(key);
                    login = null;
                    letGo = true;
                }
            }
            else
            {
                // This also replaces a login older than the reply cache time. The old login's
                // cleanup later removes only its own entry.
                login = new Login(now, request);
                _logins[loginKey] = login;
                first = true;
            }
        }

        // Replies are sent outside the lock.
        if (kept is not null)
        {
            _counters.Add(Counter.RepliesResent);
            await request.ReplyAsync(kept, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (login is null)
        {
            _counters.Add(letGo ? Counter.LoginRequestsLetGo : Counter.DuplicatesIgnored);
            return;
        }

        byte[]? reply = null;
        try
        {
            // Only the first request decides; the others await the same verdict.
            if (first)
            {
                try
                {
                    // The verdict is set whether deciding succeeds or throws, so waiting requests
                    // never hang.
                    login.Verdict.SetResult(await DecideAsync(request, credentials, isAclDownload, cancellationToken)
                        .ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    login.Verdict.SetException(ex);
                    throw;
                }
                finally
                {
                    // Once the login is decided, a later request with the same key starts a new
                    // login. The equality check leaves in place a newer login that replaced this
                    // one.
                    using (_gate.EnterScope())
                    {
                        if (_logins.TryGetValue(loginKey, out var current) && current == login)
                            _logins.Remove(loginKey);
                    }
                }
            }
            // Each request waits with its own token, so a cancelled waiter leaves the login
            // running. A null verdict means the gateway gets no reply.
            if (await login.Verdict.Task.WaitAsync(cancellationToken).ConfigureAwait(false) is { } verdict)
                reply = Reply(verdict, login.First, request);
        }
        finally
        {
            // Every request leaves _inWork here. A built reply is cached so a retransmission gets
            // the same bytes.
            using (_gate.EnterScope())
            {
                _inWork.Remove(key);
                if (reply is not null)
                    _replies.Keep(key, reply, _time.GetTimestamp());
            }
        }

        if (reply is not null)
            await request.ReplyAsync(reply, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Waits until no approval is running, withdrawals included; false when one still is after <paramref name="wait"/>.</summary>
    public async Task<bool> WaitForApprovalsAsync(TimeSpan wait)
    {
        // Uses Environment.TickCount64, not the TimeProvider. A wait of 5 s sets the deadline 5000
        // ms ahead, checked every 20 ms.
        var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
        // Volatile, because _approvalsRunning is changed with Interlocked on other threads.
        while (Volatile.Read(in _approvalsRunning) > 0)
        {
            if (Environment.TickCount64 >= deadline)
                return false;
            await Task.Delay(20).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>The verdict of a login, or null when the gateway gets no reply.</summary>
    private async Task<Verdict?> DecideAsync(RadiusRequest request, Credentials credentials, bool isAclDownload,
        CancellationToken cancellationToken)
    {
        var check = await _passwordCheck.CheckAsync(request, cancellationToken).ConfigureAwait(false);
        // Any verdict not listed here goes on as accepted, with the server's attributes.
        switch (check.Verdict)
        {
            case PasswordVerdict.NoAnswer:
                // A null verdict makes HandleAsync send no reply, so the gateway may retry.
                return Decided(request, credentials, "password_check_no_answer", null, Counter.PasswordCheckNoAnswer);
            case PasswordVerdict.Refused:
                return Decided(request, credentials, "password_check_refused", Verdict.Rejected);
            case PasswordVerdict.Reject:
                return Decided(request, credentials, "password_rejected", Verdict.Rejected, Counter.PasswordRejected);
            case PasswordVerdict.Challenge:
                return Decided(request, credentials, "challenge", new Verdict(RadiusCode.AccessChallenge, check.Attributes));
        }

        var accepted = new Verdict(RadiusCode.AccessAccept, check.Attributes);
        // An ACL download is passed without a push.
        if (isAclDownload)
            return Decided(request, credentials, "gateway_request_passed", accepted, Counter.GatewayRequestsPassed);

        var approvalKey = (credentials.UserName, credentials.Fingerprint);
        // An approval is reused only for a request with a Calling-Station-Id whose user and
        // fingerprint were approved within the reuse time.
        if (credentials.HasCallingStation && WasApproved(approvalKey))
            return Decided(request, credentials, "approval_reused", accepted, Counter.LoginResultsReused);

        // LoginTimeout bounds the user lookup and the approval together.
        using var timeout = new CancellationTokenSource(_options.LoginTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        ApprovalOutcome outcome;
        try
        {
            var user = await _approval.FindUserAsync(request.Client, credentials.UserName, linked.Token).ConfigureAwait(false);
            switch (user.Outcome)
            {
                case UserLookupOutcome.Unknown:
                    return Decided(request, credentials, "user_unknown", Verdict.Rejected, Counter.LoginsUserUnknown);
                case UserLookupOutcome.Failed:
                    return Decided(request, credentials, "user_lookup_failed", Verdict.Rejected, Counter.LoginsUserLookupFailed);
            }
            // The push limit is checked only after the user is found, so lookups of unknown users
            // use none of the quota.
            if (!TryPush(credentials.UserName))
                return Decided(request, credentials, "push_limited", Verdict.Rejected, Counter.PushLimited);

            _counters.Add(Counter.PushesStarted);
            // The count covers all of RequestAsync, including the withdrawal in its finally block.
            Interlocked.Increment(ref _approvalsRunning);
            try
            {
                // user.Key is set for a found user, the only outcome left after the switch.
                outcome = await _approval.RequestAsync(new ApprovalRequest(Interlocked.Increment(ref _lastLoginId),
                    request.Client, credentials.UserName, user.Key!, request), linked.Token).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _approvalsRunning);
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // the login timed out
            outcome = ApprovalOutcome.Expired;
        }

        switch (outcome)
        {
            case ApprovalOutcome.Approved:
                // Keeper has no locking of its own, so every use of it is under _gate.
                using (_gate.EnterScope())
                    _approved.Keep(approvalKey, true, _time.GetTimestamp());
                return Decided(request, credentials, "approved", accepted, Counter.LoginsApproved);
            case ApprovalOutcome.Denied:
                return Decided(request, credentials, "denied", Verdict.Rejected, Counter.LoginsDenied);
            case ApprovalOutcome.Expired:
                return Decided(request, credentials, "expired", Verdict.Rejected, Counter.LoginsExpired);
            default:
                return Decided(request, credentials, "failed", Verdict.Rejected, Counter.LoginsFailed);
        }
    }

    /// <summary>
    /// Counts the result when a counter is given, logs it and returns the verdict unchanged.
    /// </summary>
    private Verdict? Decided(RadiusRequest request, Credentials credentials, string result, Verdict? verdict, Counter? counter = null)
    {
        if (counter is { } counted)
            _counters.Add(counted);
        _log.Info("login", LogField.Of("client", request.Client.Name), LogField.Of("user", credentials.UserName),
            LogField.Of("result", result));
        return verdict;
    }

    /// <summary>
    /// The reply to one request of the login. The server's hidden attributes were hidden for the
    /// request that started the login; for another request they are hidden again for it.
    /// </summary>
    private byte[] Reply(Verdict verdict, RadiusRequest first, RadiusRequest request)
    {
        // The verdict's hidden attributes were hidden for the first request's authenticator. If
        // translating them fails, they are sent as they are.
        var attributes = verdict.Attributes;
        var secret = request.Client.Secret.Octets;
        if (request != first && RadiusForwarding.TryTranslateAttributes(attributes, first.Packet.Authenticator.Span, secret,
                request.Packet.Authenticator.Span, secret, out var translated))
            attributes = translated;
        _counters.Add(verdict.Code switch
        {
            RadiusCode.AccessAccept => Counter.AccessAccepts,
            RadiusCode.AccessChallenge => Counter.AccessChallenges,
            _ => Counter.AccessRejects,
        });
        // The reply is signed with the client's secret for this request's identifier and
        // authenticator.
        return RadiusCrypto.BuildReply(verdict.Code, request.Packet, attributes, secret);
    }

    private bool WasApproved((string, CredentialFingerprint) key)
    {
        // TryGet also drops expired entries, so it changes the Keeper and needs the lock.
        using var occupant = _gate.EnterScope();
        return _approved.TryGet(key, _time.GetTimestamp(), out _);
    }

    /// <summary>Counts a push for the user unless the user had as many as allowed in the last minute, over all gateways.</summary>
    private bool TryPush(string userName)
    {
        // A sliding minute: with PushesPerMinute at 3 and pushes at 0, 10 and 20 s, a push at 30 s
        // is refused; at 60 s the first has aged out and one more is allowed.
        using var occupant = _gate.EnterScope();
        var now = _time.GetTimestamp();
        while (_pushOrder.TryPeek(out var push) && now - push.At >= _minuteTicks)
        {
            _pushOrder.Dequeue();
            // A count that reaches zero is removed, so the dictionary holds only users with recent
            // pushes.
            if (--_pushes[push.UserName] == 0)
                _pushes.Remove(push.UserName);
        }
        var count = _pushes.GetValueOrDefault(userName);
        if (count >= _options.PushesPerMinute)
            return false;
        _pushes[userName] = count + 1;
        _pushOrder.Enqueue((userName, now));
        return true;
    }

    private sealed record Verdict(RadiusCode Code, IReadOnlyList<RadiusAttribute> Attributes)
    {
        /// <summary>
        /// One shared reject with no attributes.
        /// </summary>
        public static readonly Verdict Rejected = new(RadiusCode.AccessReject, []);
    }

    /// <summary>A login in work: the request that started it, and the verdict every request of it gets.</summary>
    private sealed class Login(long started, RadiusRequest first)
    {
        public long Started { get; } = started;
        public RadiusRequest First { get; } = first;
        /// <summary>
        /// Starts at 1 for the request that started the login.
        /// </summary>
        public int Requests { get; set; } = 1;
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiting requests off the thread that sets the
        /// verdict.
        /// </summary>
        public TaskCompletionSource<Verdict?> Verdict { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly record struct RequestKey(RadiusClient Client, IPEndPoint Remote, byte Identifier, UInt128 Authenticator);

    private readonly record struct LoginKey(RadiusClient Client, string UserName, CredentialFingerprint Fingerprint);

    /// <summary>Values kept for a time, and at most so many; when full, the soonest to be forgotten go first.</summary>
    private sealed class Keeper<TKey, TValue>(long keepTicks, int most) where TKey : notnull
    {
        /// <summary>
        /// Each value carries its expiry. _order holds keys in the order kept, and since the keep
        /// time is fixed, the front expires first.
        /// </summary>
        private readonly Dictionary<TKey, (TValue Value, long Until)> _kept = [];
        private readonly Queue<(TKey Key, long Until)> _order = new();

        public bool TryGet(TKey key, long now, out TValue? value)
        {
            // Expired entries are dropped from the front before the lookup.
            while (_order.TryPeek(out var age) && age.Until <= now)
                Forget(_order.Dequeue());
            var found = _kept.TryGetValue(key, out var kept);
            // The value is the default when the key is not found.
            value = kept.Value;
            return found;
        }

        public void Keep(TKey key, TValue value, long now)
        {
            // A keep time of zero or less stores nothing.
            if (keepTicks <= 0)
                return;
            // When full, entries are dropped from the front until there is room. A stale queue
            // entry removes nothing, so the loop goes on; with most at 2, two live entries are
            // reduced to one before the new key is added.
            while (_kept.Count >= most && _order.TryDequeue(out var age))
                Forget(age);
            // Keeping a key again overwrites its expiry. The old queue entry stays, and Forget
            // skips it.
            _kept[key] = (value, now + keepTicks);
            _order.Enqueue((key, now + keepTicks));
        }

        // An entry kept again since has a later time, and only its own queue entry removes it.
        private void Forget((TKey Key, long Until) age)
        {
            if (_kept.TryGetValue(age.Key, out var kept) && kept.Until == age.Until)
                _kept.Remove(age.Key);
        }
    }
}
