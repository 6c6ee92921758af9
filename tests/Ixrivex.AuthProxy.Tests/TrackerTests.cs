/*
 * Drives LoginTracker in-process, with a fake clock, a stub password check that accepts everything
 * and a stub approval whose answer each test sets by hand. Every reply the tracker sends lands in
 * one shared list, so tests assert on counts, codes and authenticators of those replies. The tests
 * cover sharing one login's verdict, reusing approvals, per-user push limits and login timeouts. A
 * final test checks CredentialReader's kinds and fingerprints.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using Microsoft.Extensions.Time.Testing;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>The rules of the login tracker, with a password check and an approval of the test's own.</summary>
public class TrackerTests
{
    /// <summary>
    /// Time only moves on Advance, so caches, reuse windows and timeouts expire exactly where a
    /// test says.
    /// </summary>
    private readonly FakeTimeProvider _time = new();
    private readonly Counters _counters = new();
    /// <summary>
    /// Fingerprints depend on this random key, so a reader with another key gives different
    /// fingerprints.
    /// </summary>
    private readonly CredentialReader _reader = new(RandomNumberGenerator.GetBytes(32));
    private readonly Approval _approval = new();
    private readonly RadiusClient _client = Packets.Client();
    /// <summary>
    /// The request helper points every request's replies here.
    /// </summary>
    private readonly List<RadiusPacket> _replies = [];

    /// <summary>Accepts every password, with a Tunnel-Password hidden for the request it was asked for.</summary>
    private sealed class PasswordCheck : IPasswordCheck
    {
        /// <summary>
        /// Counted with Interlocked because several handlers may call the check at once.
        /// </summary>
        public int Asked;

        public ValueTask<PasswordCheckResult> CheckAsync(RadiusRequest request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Asked);
            var secret = Encoding.UTF8.GetBytes(Peers.GatewaySecret);
            // The plain value is a length octet 6, then "tunnel", then nine zero octets, 1 + 6 + 9
            // = 16 octets, one full block.
            byte[] tunnel = [6, .. "tunnel"u8, 0, 0, 0, 0, 0, 0, 0, 0, 0];
            // A two-octet salt whose first octet has its high bit set, as Tunnel-Password salts
            // require.
            byte[] salt = [0x80, 1];
            // Hidden with this request's authenticator followed by the salt. The attribute value
            // is tag 0, then the salt, then the hidden octets.
            var hidden = RadiusCrypto.Conceal(tunnel, secret, [.. request.Packet.Authenticator.Span, .. salt], hide: true);
            return ValueTask.FromResult(new PasswordCheckResult(PasswordVerdict.Accept,
                [new RadiusAttribute(RadiusAttributeType.TunnelPassword, (byte[])[0, .. salt, .. hidden])]));
        }
    }

    /// <summary>Knows every user; each push waits for the test's answer, or for the cancellation.</summary>
    private sealed class Approval : IApproval
    {
        /// <summary>
        /// Continuations run asynchronously, so SetResult in a test does not run the waiting
        /// handlers inline on the test's thread.
        /// </summary>
        public TaskCompletionSource<ApprovalOutcome> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Pushes;

        public ValueTask<UserLookup> FindUserAsync(RadiusClient client, string userName, CancellationToken cancellationToken)
            => ValueTask.FromResult(UserLookup.Found(userName + "-key"));

        public async Task<ApprovalOutcome> RequestAsync(ApprovalRequest request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Pushes);
            // Waiting with the token lets the tracker cancel a pending push, as the timeout test
            // depends on.
            return await Answer.Task.WaitAsync(cancellationToken);
        }
    }

    private LoginTracker Tracker(LoginOptions? options = null, IPasswordCheck? check = null) =>
        new(options ?? new LoginOptions(), check ?? new PasswordCheck(), _approval, _counters,
            new Log(TextWriter.Null, LogLevel.Error), _time);

    /// <summary>
    /// Each call builds a new Access-Request. The port stands for the gateway's source port, so
    /// logins with different ports are separate requests and not retransmissions.
    /// </summary>
    private (RadiusRequest Request, Credentials Credentials) Login(string user = "alice", string? station = null,
        RadiusClient? client = null, int port = 40000)
    {
        RadiusAttribute[] attributes = station is null
            ? [Packets.Text(1, user), Packets.Text(2, "password")]
            : [Packets.Text(1, user), Packets.Text(2, "password"), Packets.Text(RadiusAttributeType.CallingStationId, station)];
        var packet = Packets.AccessRequest(Peers.GatewaySecret, attributes);
        client ??= _client;
        // Credentials are read with the client's secret, and the result is asserted non-null here.
        return (Packets.Request(packet, client, _replies, port), _reader.Read(packet, client.Secret)!);
    }

    private Task Handle(LoginTracker tracker, (RadiusRequest Request, Credentials Credentials) login) =>
        tracker.HandleAsync(login.Request, login.Credentials, false, CancellationToken.None).AsTask();

    [Fact]
    public async Task RequestsOfOneLoginShareItsVerdictUpToTheLimitAndRetransmissionsRunItOnce()
    {
        var check = new PasswordCheck();
        var tracker = Tracker(new LoginOptions { MaxRequestsPerLogin = 2 }, check);
        var first = Login();
        // Same user and password as first but from other ports, so both join first's login. With
        // MaxRequestsPerLogin 2, letGo is over the limit.
        var (joined, letGo) = (Login(port: 40001), Login(port: 40002));
        // The same request twice is a retransmission of first.
        var running = new[] { Handle(tracker, first), Handle(tracker, first) };
        // Gives the first handler time to reach the pending approval.
        await Task.Delay(100);
        running = [.. running, Handle(tracker, joined), Handle(tracker, letGo)];
        // The retransmission and the over-limit request both finish without waiting for the
        // approval.
        Assert.True(running[1].IsCompleted && running[3].IsCompleted);
        _approval.Answer.SetResult(ApprovalOutcome.Approved);
        await Task.WhenAll(running);

        // One password check and one push serve the whole login.
        Assert.Equal((1, 1), (check.Asked, _approval.Pushes));
        Assert.Equal((1, 1), (_counters.Get(Counter.DuplicatesIgnored), _counters.Get(Counter.LoginRequestsLetGo)));
        // Only first and joined get replies. The duplicate and the let-go request get none.
        Assert.Equal(2, _replies.Count);
        foreach (var request in new[] { first.Request, joined.Request })
        {
            // Each reply is matched to its request by verifying its response authenticator against
            // that request's authenticator.
            var reply = _replies.Single(r => RadiusCrypto.VerifyReply(r, request.Packet.Authenticator.Span, _client.Secret.Octets, true) == ReplyCheck.Ok);
            Assert.Equal(RadiusCode.AccessAccept, reply.Code);
            // the Tunnel-Password is hidden for each request's own authenticator
            Assert.Equal("tunnel", Packets.Reveal(reply.Attributes[1].Value[1..], Peers.GatewaySecret, request.Packet.Authenticator.Span));
        }

        // answered from the kept reply while it is kept, and run again after that
        await Handle(tracker, first);
        // The repeat is answered from the kept reply, so 1 resent and 3 replies.
        Assert.Equal((1, 3), ((int)_counters.Get(Counter.RepliesResent), _replies.Count));
        // Once the kept reply expires, the same request runs the check again. The approval answer
        // is already set, so its push completes at once.
        _time.Advance(TimeSpan.FromSeconds(LoginOptions.DefaultReplyCacheSeconds));
        await Handle(tracker, first);
        Assert.Equal(2, check.Asked);
    }

    [Fact]
    public async Task AnApprovalIsReusedOnlyWithACallingStationAndWithinItsTime()
    {
        var tracker = Tracker(new LoginOptions { PushesPerMinute = 10 });
        // Set up front, so every push in this test completes at once.
        _approval.Answer.SetResult(ApprovalOutcome.Approved);
        await Handle(tracker, Login(station: "198.51.100.7"));
        await Handle(tracker, Login(station: "198.51.100.7"));
        // The second login from the same calling station reuses the first approval, so still one
        // push.
        Assert.Equal((1, 1), (_approval.Pushes, (int)_counters.Get(Counter.LoginResultsReused)));

        await Handle(tracker, Login());
        await Handle(tracker, Login());
        // Without a Calling-Station-Id nothing is reused: 1 + 2 = 3 pushes.
        Assert.Equal(3, _approval.Pushes);

        // Past the reuse window the station's approval is pushed for again.
        _time.Advance(TimeSpan.FromSeconds(LoginOptions.DefaultApprovalReuseSeconds));
        await Handle(tracker, Login(station: "198.51.100.7"));
        Assert.Equal(4, _approval.Pushes);
    }

    [Fact]
    public async Task PushesAreLimitedForEachUserOverAllGatewaysForAMinute()
    {
        var tracker = Tracker(new LoginOptions { PushesPerMinute = 2 });
        _approval.Answer.SetResult(ApprovalOutcome.Denied);
        // A second gateway, to show the limit counts per user across gateways.
        var other = new RadiusClient("other", IPNetwork.Parse("127.0.0.2/32"), new SharedSecret(Peers.GatewaySecret));
        await Handle(tracker, Login());
        await Handle(tracker, Login(client: other));
        await Handle(tracker, Login());
        await Handle(tracker, Login("bob"));
        // alice is pushed on both gateways (2), her third login is limited, and bob has his own
        // count: 3 pushes, 1 limited.
        Assert.Equal((3, 1), (_approval.Pushes, (int)_counters.Get(Counter.PushLimited)));

        _time.Advance(TimeSpan.FromMinutes(1));
        await Handle(tracker, Login());
        Assert.Equal(4, _approval.Pushes);
        // Denied approvals and limited logins are both answered with Access-Reject.
        Assert.All(_replies, reply => Assert.Equal(RadiusCode.AccessReject, reply.Code));
    }

    [Fact]
    public async Task ALoginThatTimesOutIsRejectedAndTheApprovalsAreWaitedFor()
    {
        var tracker = Tracker();
        var login = Handle(tracker, Login());
        await Task.Delay(100);
        // The push is still pending, so waiting for approvals gives up after 50 ms.
        Assert.False(await tracker.WaitForApprovalsAsync(TimeSpan.FromMilliseconds(50)));
        // Advancing past the login timeout rejects the login and cancels its push, so the
        // approvals then finish with no wait.
        _time.Advance(TimeSpan.FromSeconds(LoginOptions.DefaultTimeoutSeconds));
        await login;
        Assert.True(await tracker.WaitForApprovalsAsync(TimeSpan.Zero));
        Assert.Equal(RadiusCode.AccessReject, Assert.Single(_replies).Code);
        Assert.Equal(1, _counters.Get(Counter.LoginsExpired));
    }

    [Fact]
    public void TheReaderTellsTheKindAndFingerprintsWhatTheLoginWasSentWith()
    {
        var secret = _client.Secret;
        Credentials Read(params RadiusAttribute[] attributes) => _reader.Read(Packets.AccessRequest(Peers.GatewaySecret, attributes), secret)!;
        var name = Packets.Text(1, "alice");
        // Builds a Vendor-Specific (26) attribute whose inner type is given, to stand for MS-CHAP
        // and MS-CHAP2 responses.
        RadiusAttribute Microsoft(byte type) => new(26, (byte[])[0, 0, 1, 55, type, 6, 1, 2, 3, 4]);

        // No User-Name, or one that is not valid UTF-8, gives no credentials.
        Assert.Null(_reader.Read(Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(2, "x")), secret));
        Assert.Null(_reader.Read(Packets.AccessRequest(Peers.GatewaySecret, new RadiusAttribute(1, (byte[])[0xff, 0xfe])), secret));
        // User-Password, CHAP-Password, the two vendor responses, EAP-Message and none at all map
        // to these kinds, in order.
        Assert.Equal(
            [CredentialKind.Pap, CredentialKind.Chap, CredentialKind.MsChap, CredentialKind.MsChapV2, CredentialKind.Eap, CredentialKind.None],
            new[] { Read(name, Packets.Text(2, "x")), Read(name, Packets.Text(3, "x")), Read(name, Microsoft(1)),
                Read(name, Microsoft(25)), Read(name, Packets.Text(79, "x")), Read(name) }.Select(c => c.Kind));

        // the same password under another authenticator is the same login; another password is not
        var pap = Read(name, Packets.Text(2, "secret"));
        Assert.Equal(pap.Fingerprint, Read(name, Packets.Text(2, "secret")).Fingerprint);
        Assert.NotEqual(pap.Fingerprint, Read(name, Packets.Text(2, "secret2")).Fingerprint);
        // CHAP without CHAP-Challenge is challenged by the authenticator
        Assert.NotEqual(Read(name, Packets.Text(3, "x")).Fingerprint, Read(name, Packets.Text(3, "x")).Fingerprint);
        // With CHAP-Challenge (60) present, the fingerprint no longer depends on the
        // authenticator.
        Assert.Equal(Read(name, Packets.Text(3, "x"), Packets.Text(60, "c")).Fingerprint, Read(name, Packets.Text(3, "x"), Packets.Text(60, "c")).Fingerprint);
        // Calling-Station-Id (31) is flagged, and it changes the fingerprint.
        var station = Read(name, Packets.Text(2, "secret"), Packets.Text(31, "198.51.100.7"));
        Assert.True(station.HasCallingStation && !pap.HasCallingStation);
        Assert.NotEqual(pap.Fingerprint, station.Fingerprint);
        var other = new CredentialReader(RandomNumberGenerator.GetBytes(32))
            .Read(Packets.AccessRequest(Peers.GatewaySecret, name, Packets.Text(2, "secret")), secret)!;
        // The same request read with another key gives another fingerprint.
        Assert.NotEqual(pap.Fingerprint, other.Fingerprint);
    }
}
