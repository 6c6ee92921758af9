using System.Net.Sockets;
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Api;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.Stubs;
using Microsoft.Extensions.Time.Testing;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>--validate through Program.Main, and the rules of the Ixrivex API with the stand-in as the server.</summary>
public class ApiTests
{
    /// <summary>
    /// xUnit builds the class once per test, so each test gets its own API port.
    /// </summary>
    private readonly int _apiPort = Peers.FreePort(SocketType.Stream);
    private readonly Counters _counters = new();

    public ApiTests() => Peers.EnsureFreeRadius();

    private (int Exit, string Output) Validate(Action<JsonObject>? change = null)
    {
        var config = Peers.ExampleConfig(_apiPort);
        change?.Invoke(config);
        var (exit, output, _) = CommandLineTests.Run("--validate", "--config", Peers.WriteConfig(config));
        return (exit, output);
    }

    /// <summary>
    /// A failed validation must exit with 4 and print the given text.
    /// </summary>
    private void Fails(string line, Action<JsonObject>? change = null)
    {
        var (exit, output) = Validate(change);
        Assert.Equal(4, exit);
        Assert.Contains(line, output);
    }

    private IxrivexApi Api(TimeProvider time, Func<IxrivexApiOptions, IxrivexApiOptions>? change = null)
    {
        var options = new IxrivexApiOptions
        {
            BaseUri = new Uri($"http://127.0.0.1:{_apiPort}/api/"), AllowInsecureHttp = true, ServiceId = "vpn-service",
            ClientId = "authproxy-client", ClientSecret = new SharedSecret("client-secret-0123456789"),
            PollInterval = TimeSpan.FromMilliseconds(100),
        };
        // The change delegate may return a whole new options object, as
        // AReplyOverTheSizeAllowedIsAFailure does; without one, the options above are used.
        return new IxrivexApi(change?.Invoke(options) ?? options, "2.0.0", _counters, new Log(TextWriter.Null, LogLevel.Error), time);
    }

    /// <summary>Waits until the push has been polled, so its creation has been answered.</summary>
    private static async Task Polled(StringWriter calls, int push)
    {
        while (calls.ToString().Split("push to").Skip(push).FirstOrDefault()?.Contains("GET /api/services/vpn-service/auths/") != true)
            await Task.Delay(20);
    }

    private static ApprovalRequest Approval(string user) => new(1, Packets.Client(), user, user + "-key",
        Packets.Request(Packets.AccessRequest(Peers.GatewaySecret, Packets.Text(1, user)), Packets.Client()));

    [Fact]
    public void ValidateAsksTheApiAndEveryServer()
    {
        var (stub, _) = Peers.StartStub(_apiPort);
        using (stub)
        {
            var (exit, output) = Validate();
            Assert.Equal(0, exit);
            Assert.Contains($"Ixrivex API http://127.0.0.1:{_apiPort}/api/: token got, service vpn-service found", output);
            Assert.Contains("server \"freeradius\" 127.0.0.1:18120: answered", output);
            Assert.Contains("accounting server \"freeradius-accounting\" 127.0.0.1:18130: answered", output);

            Fails(": no token", c => c["ixrivex"]!["clientSecret"] = "wrong");
            Fails("service other not found", c => c["ixrivex"]!["serviceId"] = "other");
            var (down, lines) = Validate(c =>
            {
                // Nothing answers on the free ports. The ": no answer" check also matches "no
                // answer, the port is closed", so it counts one line per server whichever way each
                // fails.
                c["passwordCheck"]!["servers"]![0]!["port"] = Peers.FreePort();
                c["accounting"]!["servers"]![0]!["port"] = Peers.FreePort();
            });
            Assert.Equal(4, down);
            Assert.Equal(2, lines.Split('\n').Count(line => line.Contains(": no answer")));
        }
        Fails(": no token");
        Assert.Equal(2, Validate(c => c["clients"] = null).Exit);
    }

    [Fact]
    public async Task TheProxyLogsAtStartWhetherTheApiKnowsTheService()
    {
        var (stub, _) = Peers.StartStub(_apiPort);
        using (stub)
        {
            var config = Peers.ExampleConfig(_apiPort);
            await using var proxy = await RunningProxy.StartAsync(config);
            Assert.Contains("\"event\":\"ixrivex_api_checked\",\"service\":\"vpn-service\",\"result\":\"service_found\"",
                await proxy.LogOnceAsync("ixrivex_api_checked"));
        }
    }

    [Fact]
    public async Task TheTokenIsKeptUntilItsMarginAndAnUnknownUserIsNoFailure()
    {
        var (stub, calls) = Peers.StartStub(_apiPort, new StubUser("alice", "alice-key", "approve"));
        var time = new FakeTimeProvider();
        using (stub)
        using (var api = Api(time))
        {
            Assert.Equal(UserLookup.Found("alice-key"), await api.FindUserAsync(Packets.Client(), "alice", CancellationToken.None));
            Assert.Equal(UserLookup.Unknown, await api.FindUserAsync(Packets.Client(), "mallory", CancellationToken.None));
            // The token lasts 3600 s. At 3569 s, with 31 s left, the client still reuses it. One
            // second later, with 30 s left, it fetches a new one.
            time.Advance(TimeSpan.FromSeconds(3600 - 31));
            await api.FindUserAsync(Packets.Client(), "alice", CancellationToken.None);
            Assert.Single(calls.ToString().Split('\n'), line => line.Contains("oauth2/token"));
            time.Advance(TimeSpan.FromSeconds(1));
            await api.FindUserAsync(Packets.Client(), "alice", CancellationToken.None);
            Assert.Equal(2, calls.ToString().Split('\n').Count(line => line.Contains("oauth2/token")));
            // Six requests in all: token, alice, mallory, alice, token, alice. The 404 for mallory
            // is counted as no failure.
            Assert.Equal((6, 0), (_counters.Get(Counter.ApiRequests), _counters.Get(Counter.ApiFailures)));
        }
    }

    [Fact]
    public async Task AReplyOverTheSizeAllowedIsAFailure()
    {
        var (stub, _) = Peers.StartStub(_apiPort);
        using (stub)
        using (var api = Api(TimeProvider.System, options => new IxrivexApiOptions
        {
            BaseUri = options.BaseUri, ServiceId = options.ServiceId, ClientId = options.ClientId,
            ClientSecret = options.ClientSecret, MaxReplyBytes = 20,
        }))
            Assert.Equal(ApiProbe.NoToken, await api.ProbeAsync(CancellationToken.None));
        Assert.Equal(1, _counters.Get(Counter.ApiFailures));
    }

    [Fact]
    public async Task AnApprovalGivenUpIsWithdrawnAndFailedPollsEndIt()
    {
        var (stub, calls) = Peers.StartStub(_apiPort, new StubUser("bob", "bob-key", "never"));
        using (var api = Api(TimeProvider.System))
        {
            Task<ApprovalOutcome> polling;
            using (stub)
            {
                using var giveUp = new CancellationTokenSource();
                var givenUp = api.RequestAsync(Approval("bob"), giveUp.Token);
                await Polled(calls, 1);
                giveUp.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => givenUp);
                Assert.Contains("withdrawn", calls.ToString());
                Assert.Equal(1, _counters.Get(Counter.ApprovalsWithdrawn));

                polling = api.RequestAsync(Approval("bob"), CancellationToken.None);
                await Polled(calls, 2);
            }
            // the server is gone: the polls fail, and the approval cannot be withdrawn
            Assert.Equal(ApprovalOutcome.Failed, await polling);
            // The withdrawal that could not be made is counted apart from the one that succeeded
            // above.
            Assert.Equal(1, _counters.Get(Counter.ApprovalsNotWithdrawn));
        }
    }
}
