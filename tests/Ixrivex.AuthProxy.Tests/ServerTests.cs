/*
 * Runs a real proxy process against FreeRADIUS and talks to it over UDP, through radclient and a
 * raw socket, then asserts on the replies and on the proxy's JSON log lines. The Status-Server and
 * accounting tests each start a proxy from an example configuration built around a free port, and
 * some tests edit that configuration first. The password-check tests skip the proxy and call
 * ServerPasswordCheck directly against the upstream server. One Counters instance is shared across
 * those calls, so the counter assertions add up over each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>Status-Server, accounting and the password check, with FreeRADIUS as the upstream server.</summary>
public class ServerTests
{
    /// <summary>
    /// Accounting attributes in radclient's text form, reused by every accounting request sent
    /// through radclient.
    /// </summary>
    private const string Accounting = "Acct-Status-Type=Start,Acct-Session-Id=\"s-1\",User-Name=alice";

    /// <summary>
    /// xUnit builds a new instance for each test, so FreeRADIUS is ensured before every test runs.
    /// </summary>
    public ServerTests() => Peers.EnsureFreeRadius();

    [Fact]
    public async Task StatusServerIsAnsweredOnBothPortsOnlyWhenSignedWithTheSecret()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        await using var proxy = await RunningProxy.StartAsync(config);
        var port = Peers.Port(config);

        // radclient computes the Message-Authenticator when it is given as 0x00, so this
        // Status-Server request is signed with the gateway secret.
        Assert.Contains("Received Access-Accept", Peers.Radclient(port, "status", "Message-Authenticator=0x00"));
        Assert.Contains("Received Accounting-Response", Peers.Radclient(Peers.AccountingPort(config), "status", "Message-Authenticator=0x00"));
        // No Message-Authenticator means no answer, and the proxy logs status_server_not_signed.
        // The one-second timeout keeps the wait for the missing reply short.
        Assert.DoesNotContain("Received", Peers.Radclient(port, "status", "NAS-Identifier=gw", timeout: 1));
        // Signed, but with a secret the proxy does not hold for this client, so the check fails
        // and message_authenticator_wrong is logged.
        Assert.DoesNotContain("Received", Peers.Radclient(port, "status", "Message-Authenticator=0x00", "wrong-secret", timeout: 1));
        Assert.Contains("\"event\":\"status_server_not_signed\"", proxy.Log());
        Assert.Contains("\"event\":\"message_authenticator_wrong\"", proxy.Log());
    }

    [Fact]
    public async Task StatusServerIsNotAnsweredForAClientWithoutIt()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        // Turns Status-Server off for the first configured client, the one radclient's requests
        // match here.
        config["clients"]![0]!["statusServer"] = false;
        await using var proxy = await RunningProxy.StartAsync(config);
        Assert.DoesNotContain("Received", Peers.Radclient(Peers.Port(config), "status", "Message-Authenticator=0x00", timeout: 1));
    }

    [Fact]
    public async Task AccountingIsPassedToTheServerAndARetransmissionAnsweredFromTheKeptAnswer()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        // Not disposed by await using, because StopAsync is awaited below for its exit code and
        // for the final counters it writes to the log.
        var proxy = await RunningProxy.StartAsync(config);
        Assert.Contains("Received Accounting-Response", Peers.Radclient(Peers.AccountingPort(config), "acct", Accounting));
        // An accounting request signed with the wrong secret is dropped, so it never reaches the
        // upstream server.
        Assert.DoesNotContain("Received", Peers.Radclient(Peers.AccountingPort(config), "acct", Accounting, "wrong-secret", timeout: 1));

        // the same datagram twice: the second is answered with the same octets
        var request = Packets.Parse(RadiusForwarding.BuildAccountingRequest(
            Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(RadiusAttributeType.UserName, "bob")), 5,
            Encoding.UTF8.GetBytes(Peers.GatewaySecret)));
        // Binding once to an OS-chosen loopback port makes both sends come from the same source,
        // as a gateway's retransmission would.
        using var gateway = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var first = await SendAsync(gateway, request, Peers.AccountingPort(config));
        var second = await SendAsync(gateway, request, Peers.AccountingPort(config));
        // The second answer has the very same octets, so it is the kept answer and not a new reply
        // from the server.
        Assert.Equal(first, second);
        Assert.Equal(RadiusCode.AccountingResponse, Packets.Parse(first).Code);

        Assert.Equal(0, await proxy.StopAsync());
        var log = proxy.Log();
        // Two server replies: one for radclient's request and one for the first raw datagram. The
        // wrong-secret request and the resent datagram add none. The trailing comma stops a larger
        // number such as 20 from matching.
        Assert.Contains("\"accounting_server_replies\":2,", log);
        Assert.Contains("\"accounting_responses_resent\":1,", log);
    }

    [Fact]
    public async Task AccountingIsAnsweredByTheProxyWithoutServersAndNotWhenTheServerIsDown()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        // With no accounting servers configured, the proxy answers Accounting-Request itself.
        config["accounting"]!.AsObject().Remove("servers");
        // The block disposes the first proxy before the second configuration is started.
        await using (var proxy = await RunningProxy.StartAsync(config))
            Assert.Contains("Received Accounting-Response", Peers.Radclient(Peers.AccountingPort(config), "acct", Accounting));

        config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        // Points the accounting server at a free port where nothing answers.
        config["accounting"]!["servers"]![0]!["port"] = Peers.FreePort();
        // One try with a one-second timeout, so the proxy gives up inside radclient's two-second
        // wait.
        config["accounting"]!["timeoutSeconds"] = 1;
        config["accounting"]!["tries"] = 1;
        await using (var proxy = await RunningProxy.StartAsync(config))
        {
            Assert.DoesNotContain("Received", Peers.Radclient(Peers.AccountingPort(config), "acct", Accounting, timeout: 2));
            Assert.Contains("\"event\":\"accounting_server_not_answering\"", await proxy.LogOnceAsync("accounting_server_not_answering"));
        }
    }

    [Fact]
    public async Task ThePasswordCheckRelaysFreeRadiusVerdicts()
    {
        // The log goes to TextWriter.Null at Error level, so only the verdicts and counters are
        // observed.
        var counters = new Counters();
        var log = new Log(TextWriter.Null, LogLevel.Error);
        var check = new ServerPasswordCheck(new PasswordCheckOptions { Servers = [Peers.Upstream()] }, counters, log, TimeProvider.System);
        var client = Packets.Client();

        // Types 1 and 2 are User-Name and User-Password. The Proxy-State is the gateway's own and
        // must not come back among the verdict's attributes.
        var alice = Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(1, "alice"), Packets.Text(2, "alice-password"),
            Packets.Text(RadiusAttributeType.ProxyState, "gateway-state"));
        var accepted = await check.CheckAsync(Packets.Request(alice, client), CancellationToken.None);
        Assert.Equal(PasswordVerdict.Accept, accepted.Verdict);
        // Reply-Message, Class and Tunnel-Password, in that order. Proxy-State is absent.
        Assert.Equal([18, 25, 69], accepted.Attributes.Select(a => (int)a.Type));
        Assert.Equal("Hello alice", Encoding.UTF8.GetString(accepted.Attributes[0].Value.Span));
        // The Tunnel-Password value starts with a tag octet, skipped by [1..]. It reveals with the
        // gateway secret and alice's authenticator, so the check hid it again for the gateway's
        // request.
        Assert.Equal("tunnel-of-alice", Packets.Reveal(accepted.Attributes[2].Value[1..], Peers.GatewaySecret, alice.Authenticator.Span));

        var wrong = Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(1, "alice"), Packets.Text(2, "wrong"));
        Assert.Equal(PasswordVerdict.Reject, (await check.CheckAsync(Packets.Request(wrong, client), CancellationToken.None)).Verdict);

        var carol = Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(1, "carol"), Packets.Text(2, "carol-password"));
        // For carol the upstream server answers with an Access-Challenge, which is relayed as a
        // Challenge carrying its State.
        var challenge = await check.CheckAsync(Packets.Request(carol, client), CancellationToken.None);
        Assert.Equal(PasswordVerdict.Challenge, challenge.Verdict);
        Assert.Contains(challenge.Attributes, a => a.Type == RadiusAttributeType.State && a.Value.Span.SequenceEqual("carol-state-1"u8));

        // A free port with one 300 ms try gives a quick NoAnswer.
        var down = new ServerPasswordCheck(new PasswordCheckOptions
        {
            Servers = [Peers.Upstream(Peers.FreePort())], Timeout = TimeSpan.FromMilliseconds(300), Tries = 1,
        }, counters, log, TimeProvider.System);
        Assert.Equal(PasswordVerdict.NoAnswer, (await down.CheckAsync(Packets.Request(alice, client), CancellationToken.None)).Verdict);
        Assert.Equal(1, counters.Get(Counter.ServerNoAnswer));

        // a name that does not resolve is one no-answer, and counted as not resolved
        var unresolved = new ServerPasswordCheck(new PasswordCheckOptions
        {
            Servers = [new RadiusServer("nowhere", "no-such-host.invalid", 18120, new Clients.SharedSecret(Peers.UpstreamSecret))],
            Timeout = TimeSpan.FromMilliseconds(300), Tries = 1,
        }, counters, log, TimeProvider.System);
        Assert.Equal(PasswordVerdict.NoAnswer, (await unresolved.CheckAsync(Packets.Request(alice, client), CancellationToken.None)).Verdict);
        // The counter reaches 2 because the same Counters instance was used for the unreachable
        // server above. The .invalid domain never resolves.
        Assert.Equal(2, counters.Get(Counter.ServerNoAnswer));
        Assert.Equal(1, counters.Get(Counter.ServerNamesNotResolved));
    }

    [Fact]
    public async Task AReplyNotSignedWithTheServersSecretIsNotTaken()
    {
        var counters = new Counters();
        // FreeRADIUS still answers, but its reply fails the check against this wrong secret, so no
        // verdict is taken from it.
        var server = new RadiusServer("freeradius", new IPEndPoint(IPAddress.Loopback, Peers.FreeRadiusPort),
            new Clients.SharedSecret("not-the-upstream-secret"));
        var check = new ServerPasswordCheck(new PasswordCheckOptions { Servers = [server], Timeout = TimeSpan.FromMilliseconds(500), Tries = 1 },
            counters, new Log(TextWriter.Null, LogLevel.Error), TimeProvider.System);
        var bob = Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(1, "bob"), Packets.Text(2, "bob-password"));
        Assert.Equal(PasswordVerdict.NoAnswer, (await check.CheckAsync(Packets.Request(bob, Packets.Client()), CancellationToken.None)).Verdict);
    }

    /// <summary>
    /// Sends one datagram and returns the first reply. If nothing arrives within five seconds,
    /// ReceiveAsync is cancelled and throws, which fails the test.
    /// </summary>
    private static async Task<byte[]> SendAsync(UdpClient gateway, RadiusPacket request, int port)
    {
        await gateway.SendAsync(request.Bytes.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return (await gateway.ReceiveAsync(timeout.Token)).Buffer;
    }
}
