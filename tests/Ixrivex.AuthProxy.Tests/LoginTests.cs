using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.Stubs;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>Logins through the program: radclient as the gateway, FreeRADIUS upstream, the stand-in for the Ixrivex server.</summary>
public class LoginTests
{
    /// <summary>
    /// radclient fills in the Message-Authenticator when it is given as 0x00; a request without it
    /// is dropped, as a test below shows.
    /// </summary>
    private const string AlicePassword = "User-Name=alice,User-Password=alice-password,Message-Authenticator=0x00";
    private const string BobPassword = "User-Name=bob,User-Password=bob-password,Message-Authenticator=0x00";

    public LoginTests() => Peers.EnsureFreeRadius();

    private static async Task<(RunningProxy Proxy, JsonObject Config, IxrivexServer Stub, StringWriter Pushes)> StartAsync(
        Action<JsonObject>? change, params StubUser[] users)
    {
        var apiPort = Peers.FreePort(SocketType.Stream);
        var (stub, output) = Peers.StartStub(apiPort, users);
        var config = Peers.ExampleConfig(apiPort);
        change?.Invoke(config);
        return (await RunningProxy.StartAsync(config), config, stub, output);
    }

    [Fact]
    public async Task AliceIsAcceptedWithTheServersAttributesOnceHerPhoneApproves()
    {
        var (proxy, config, stub, pushes) = await StartAsync(null, new StubUser("alice", "alice-key", "approve"));
        using (stub)
        await using (proxy)
        {
            // Calling-Station-Id supplies the address shown as From in the push description
            // checked below.
            var answer = Peers.Radclient(Peers.Port(config), "auth",
                "User-Name=alice,User-Password=alice-password,Calling-Station-Id=\"198.51.100.7\",Message-Authenticator=0x00");
            Assert.Contains("Received Access-Accept", answer);
            Assert.Contains("Reply-Message = \"Hello alice\"", answer);
            // Class and Tunnel-Password come from the upstream server's reply, and the proxy
            // passes them on after the phone approves.
            Assert.Contains("Class = 0x676f6c64", answer);
            Assert.Contains("Tunnel-Password:0 = \"tunnel-of-alice\"", answer);
            Assert.Contains("push to alice-key: action \"VPN authentication\" description \"Do you want to allow VPN access for user "
                + "alice? Gateway: vpn-gateway. From: 198.51.100.7.\"", pushes.ToString());
        }
    }

    [Fact]
    public async Task ADenyingPhoneGetsAReject()
    {
        var (proxy, config, stub, _) = await StartAsync(null, new StubUser("bob", "bob-key", "deny"));
        using (stub)
        await using (proxy)
            Assert.Contains("Received Access-Reject", Peers.Radclient(Peers.Port(config), "auth", BobPassword));
    }

    [Fact]
    public async Task APhoneThatNeverAnswersGetsARejectWhenTheApprovalExpiresOrTheLoginTimesOut()
    {
        var never = new StubUser("bob", "bob-key", "never");
        var (proxy, config, stub, pushes) = await StartAsync(c => c["ixrivex"]!["timeoutSeconds"] = 1, never);
        using (stub)
        await using (proxy)
        {
            Assert.Contains("Received Access-Reject", Peers.Radclient(Peers.Port(config), "auth", BobPassword));
            Assert.DoesNotContain("withdrawn", pushes.ToString());
        }

        (proxy, config, stub, pushes) = await StartAsync(c =>
        {
            // Now the approval outlives the 5 s login timeout. The proxy gives up first and
            // withdraws the push.
            c["ixrivex"]!["timeoutSeconds"] = 30;
            c["logins"] = new JsonObject { ["timeoutSeconds"] = 5 };
        }, never);
        using (stub)
        await using (proxy)
        {
            Assert.Contains("Received Access-Reject", Peers.Radclient(Peers.Port(config), "auth", BobPassword));
            Assert.Contains("withdrawn", pushes.ToString());
        }
    }

    [Fact]
    public async Task NoPushIsSentWhenThePasswordIsWrongTheServerChallengesOrTheUserIsUnknown()
    {
        // bob passes FreeRADIUS but the Ixrivex server does not know him
        var (proxy, config, stub, pushes) = await StartAsync(null, new StubUser("alice", "alice-key", "approve"),
            new StubUser("carol", "carol-key", "approve"));
        using (stub)
        await using (proxy)
        {
            var port = Peers.Port(config);
            // A wrong password is rejected upstream, before any push.
            Assert.Contains("Received Access-Reject", Peers.Radclient(port, "auth",
                "User-Name=alice,User-Password=wrong,Message-Authenticator=0x00"));
            // carol's upstream answer is a challenge, and it is passed back to the gateway with
            // its Reply-Message and State instead of leading to a push.
            var carol = Peers.Radclient(port, "auth", "User-Name=carol,User-Password=carol-password,Message-Authenticator=0x00");
            Assert.Contains("Received Access-Challenge", carol);
            Assert.Contains("Reply-Message = \"Enter your code\"", carol);
            Assert.Contains("State = 0x6361726f6c2d73746174652d31", carol);
            Assert.Contains("Received Access-Reject", Peers.Radclient(port, "auth", BobPassword));
            // No line mentions auths, so none of the three logins reached the approval step.
            Assert.DoesNotContain("auths", pushes.ToString());
        }
    }

    [Fact]
    public async Task AnAclDownloadIsPassedOnlyForAClientThatHasIt()
    {
        // A client with ciscoAclDownload on gets this ACL download answered with no push. Once the
        // setting is turned off, the same request is accepted only after a push.
        const string download = "User-Name=acl-vpn,User-Password=acl-password,Cisco-AVPair=\"aaa:event=acl-download\","
            + "Message-Authenticator=0x00";
        var user = new StubUser("acl-vpn", "acl-key", "approve");
        var (proxy, config, stub, pushes) = await StartAsync(null, user);
        using (stub)
        await using (proxy)
        {
            var answer = Peers.Radclient(Peers.Port(config), "auth", download);
            Assert.Contains("Received Access-Accept", answer);
            Assert.Contains("Cisco-AVPair = \"ip:inacl#1=permit ip any any\"", answer);
            Assert.DoesNotContain("auths", pushes.ToString());
        }

        (proxy, config, stub, pushes) = await StartAsync(c => c["clients"]![0]!["ciscoAclDownload"] = false, user);
        using (stub)
        await using (proxy)
        {
            Assert.Contains("Received Access-Accept", Peers.Radclient(Peers.Port(config), "auth", download));
            Assert.Contains("push to acl-key", pushes.ToString());
        }
    }

    [Fact]
    public async Task ARequestWithoutUserNameIsRejectedAndOneWithoutMessageAuthenticatorDropped()
    {
        // No users are given; neither request gets as far as a push.
        var (proxy, config, stub, _) = await StartAsync(null);
        using (stub)
        await using (proxy)
        {
            Assert.Contains("Received Access-Reject", Peers.Radclient(Peers.Port(config), "auth",
                "User-Password=alice-password,Message-Authenticator=0x00"));
            // Without a Message-Authenticator the request is dropped, so radclient receives
            // nothing within its 1 s timeout.
            Assert.DoesNotContain("Received", Peers.Radclient(Peers.Port(config), "auth",
                "User-Name=alice,User-Password=alice-password", timeout: 1));
        }
    }

    [Fact]
    public async Task ARetransmissionIsIgnoredWhileWaitingAndAnsweredAgainAfterwards()
    {
        var (proxy, config, stub, pushes) = await StartAsync(null, new StubUser("bob", "bob-key", "deny"));
        using (stub)
        {
            // The request is built once, so the same bytes, and with them the same identifier, can
            // be sent three times.
            var request = Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(RadiusAttributeType.UserName, "bob"),
                Packets.Text(RadiusAttributeType.UserPassword, "bob-password")).Bytes.ToArray();
            using var gateway = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var proxyAt = new IPEndPoint(IPAddress.Loopback, Peers.Port(config));
            // Two copies go out before any reply. The second one arrives while the first is
            // waiting on the push and is ignored.
            await gateway.SendAsync(request, proxyAt);
            await gateway.SendAsync(request, proxyAt);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var first = (await gateway.ReceiveAsync(timeout.Token)).Buffer;
            // A third copy sent after the reply gets the stored reply again, byte for byte.
            await gateway.SendAsync(request, proxyAt);
            Assert.Equal(first, (await gateway.ReceiveAsync(timeout.Token)).Buffer);
            Assert.Equal(RadiusCode.AccessReject, Packets.Parse(first).Code);
            // Only one push was made for all three copies.
            Assert.Single(pushes.ToString().Split('\n'), line => line.Contains("push to"));

            // After a stop with exit 0, the log holds the counters, where the ignored duplicate
            // and the resent reply each count 1.
            Assert.Equal(0, await proxy.StopAsync());
            Assert.Contains("\"duplicates_ignored\":1,", proxy.Log());
            Assert.Contains("\"replies_resent\":1,", proxy.Log());
        }
    }

    [Fact]
    public async Task PushesOverTheLimitOfAMinuteAreRejected()
    {
        // With one push allowed per minute, alice's second login within that minute is rejected
        // without a push and logged as push_limited.
        var (proxy, config, stub, pushes) = await StartAsync(c => c["logins"] = new JsonObject { ["pushesPerMinute"] = 1 },
            new StubUser("alice", "alice-key", "approve"));
        using (stub)
        await using (proxy)
        {
            Assert.Contains("Received Access-Accept", Peers.Radclient(Peers.Port(config), "auth", AlicePassword));
            Assert.Contains("Received Access-Reject", Peers.Radclient(Peers.Port(config), "auth", AlicePassword));
            Assert.Single(pushes.ToString().Split('\n'), line => line.Contains("push to"));
            Assert.Contains("\"result\":\"push_limited\"", proxy.Log());
        }
    }
}
