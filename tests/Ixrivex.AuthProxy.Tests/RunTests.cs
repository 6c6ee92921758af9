/*
 * Tests of running the proxy as a whole: the built executable stopped by SIGTERM, the exit codes
 * of startup failures, log levels, syslog output, and the service path with its start callback and
 * failure code. They also cover the periodic counter report, log-file rotation, and truncation of
 * syslog datagrams. Most of them start the proxy through RunningProxy on the example configuration
 * with fresh ports and read its JSON log lines. The exit codes checked are 0 for a stop, 2 for an
 * invalid configuration, 3 for a port that cannot be bound, and 70 for an exception during the
 * run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Accounting;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.AuthProxy.Service;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>Running the proxy: start and stop, logging, and the run of the Windows service.</summary>
public class RunTests
{
    /// <summary>
    /// xUnit makes a new instance for each test; only the first call starts FreeRADIUS.
    /// </summary>
    public RunTests() => Peers.EnsureFreeRadius();

    [Fact]
    public async Task TheProxyRunsUntilSigtermAndWritesItsCountersAtTheStop()
    {
        // No stub is started, so the API port is only a port that nothing listens on.
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ixrivex-authproxy"),
            ["--config", Peers.WriteConfig(config)]) { RedirectStandardOutput = true })!;
        var output = new StringBuilder();
        // Reads startup lines until the one that mentions ixrivex_api, or until the output ends.
        // The is var _ pattern always matches, and it only puts AppendLine inside the condition.
        while (await process.StandardOutput.ReadLineAsync() is { } line && output.AppendLine(line) is var _ && !line.Contains("\"ixrivex_api\""))
        {
        }
        Assert.Contains($"\"event\":\"started\",\"version\":\"2.0.0\",\"listen\":\"127.0.0.1:{config["listen"]!["port"]}\","
            + $"\"accounting\":\"127.0.0.1:{config["accounting"]!["listen"]!["port"]}\"", output.ToString());
        Assert.Contains("\"event\":\"client\",\"name\":\"vpn-gateway\"", output.ToString());
        Assert.Contains("\"event\":\"server\",\"name\":\"freeradius\"", output.ToString());
        Assert.Contains("\"event\":\"accounting_server\",\"name\":\"freeradius-accounting\"", output.ToString());

        // kill -TERM sends SIGTERM, which must lead to an orderly stop with exit code 0.
        Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
        output.Append(await process.StandardOutput.ReadToEndAsync());
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        // The counters are written once more at the stop, even though no request came in.
        Assert.Contains("\"event\":\"counters\",\"received\":0,", output.ToString());
        Assert.EndsWith("\"event\":\"stopped\"}", output.ToString().Trim());
    }

    [Fact]
    public async Task AListenerClosedWhileItReceivesReturns()
    {
        var (counters, log) = (new Counters(), new Log(TextWriter.Null, LogLevel.Info));
        var accounting = new AccountingOptions { Listen = new IPEndPoint(IPAddress.Loopback, 0) };
        // An empty client table and no accepted codes: the listener only needs to be bound and
        // receiving when it is disposed.
        var listener = new RadiusListener(new ListenerOptions { EndPoint = accounting.Listen, AcceptedCodes = new HashSet<RadiusCode>() },
            new ClientTable([]), new AccountingHandler(accounting, null, counters, log, TimeProvider.System), counters, log);
        listener.Start();
        var run = listener.RunAsync(CancellationToken.None);
        listener.Dispose();
        // The test passes if the run completes after the dispose instead of throwing or hanging.
        await run;
    }

    [Fact]
    public async Task APortInUseOrAConfigurationThatIsNotValidEndsTheStart()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        // The accounting port is held by this UdpClient, so the proxy cannot bind it and ends with
        // 3 before it reports a start.
        using (new UdpClient(new IPEndPoint(IPAddress.Loopback, Peers.AccountingPort(config))))
        {
            var proxy = await RunningProxy.StartAsync(config);
            Assert.Equal(3, await proxy.Exit);
            Assert.False(proxy.Started);
            Assert.Contains("\"event\":\"listen_failed\"", proxy.Log());
        }

        // An address with bits set past its prefix length is refused as a configuration error,
        // exit code 2.
        config["clients"]![0]!["address"] = "10.0.0.1/8";
        var invalid = await RunningProxy.StartAsync(config);
        Assert.Equal(2, await invalid.Exit);
        Assert.Contains("\"event\":\"config_error\"", invalid.Log());
    }

    [Fact]
    public async Task TheLogLevelChoosesTheLines()
    {
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        await using (var debug = await RunningProxy.StartAsync(config, LogLevel.Debug))
        {
            // At Debug, the answered Status-Server is logged.
            Peers.Radclient(Peers.Port(config), "status", "Message-Authenticator=0x00");
            Assert.Contains("\"event\":\"status_server_answered\"", debug.Log());
        }
        // At Warn, the configuration warning still appears, but no info line does.
        await using var warn = await RunningProxy.StartAsync(Peers.ExampleConfig(Peers.FreePort(SocketType.Stream)), LogLevel.Warn);
        Assert.True(warn.Started);
        Assert.Contains("\"event\":\"config_warning\"", warn.Log());
        Assert.DoesNotContain("\"level\":\"info\"", warn.Log());
    }

    [Fact]
    public async Task EveryLineAlsoGoesToSyslog()
    {
        using var collector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        config["log"] = new JsonObject
        {
            ["syslog"] = new JsonObject
            {
                ["address"] = "127.0.0.1", ["port"] = ((IPEndPoint)collector.Client.LocalEndPoint!).Port,
                ["facility"] = "local0", ["hostName"] = "proxy-1",
            },
        };
        await using var proxy = await RunningProxy.StartAsync(config);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        string line;
        // Skips earlier datagrams until the started line. The 5-second token cancels ReceiveAsync,
        // which throws and fails the test if that line never arrives.
        do line = Encoding.UTF8.GetString((await collector.ReceiveAsync(timeout.Token)).Buffer);
        while (!line.Contains("\"event\":\"started\""));
        // local0 (16) at info (6)
        Assert.Matches(@"^<134>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z proxy-1 ixrivex-authproxy \d+ started - \{", line);
    }

    [Fact]
    public async Task AsAServiceItReportsItsStartStopsOnTheStopAndLogsAFailure()
    {
        // Environment variables are process-wide, so this one is set before the proxy reads its
        // configuration.
        Environment.SetEnvironmentVariable("IXRIVEX_TEST_GATEWAY_SECRET", Peers.GatewaySecret);
        var config = Peers.ExampleConfig(Peers.FreePort(SocketType.Stream));
        config["clients"]![0]!.AsObject().Remove("secret");
        config["clients"]![0]!["secretEnv"] = "IXRIVEX_TEST_GATEWAY_SECRET";
        var proxy = await RunningProxy.StartAsync(config);
        Assert.True(proxy.Started);
        // The gateway secret now comes from the environment variable, and radclient must still be
        // answered with it.
        Assert.Contains("Received Access-Accept", Peers.Radclient(Peers.Port(config), "status", "Message-Authenticator=0x00"));
        Assert.Equal(0, await proxy.StopAsync());
        Assert.Contains("secretEnv of client \\u0022vpn-gateway\\u0022: a secret in an environment variable of a Windows service", proxy.Log());

        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "proxy.log");
        // The token is never cancelled and the start callback does nothing. The fifth argument
        // throws, which must end the run with 70 and a proxy_failed line.
        var exit = await Program.StartAsync(Peers.WriteConfig(config), LogLevel.Info, log, new ServiceRun(CancellationToken.None, () => { }),
            (_, _, _) => throw new InvalidOperationException());
        Assert.Equal(70, exit);
        Assert.Contains("\"event\":\"proxy_failed\",\"error\":\"InvalidOperationException\"", File.ReadAllText(log));
    }

    [Fact]
    public async Task TheCountersAreReportedOnlyWhenOneHasMoved()
    {
        var (counters, output) = (new Counters(), new StringWriter());
        using var stop = new CancellationTokenSource();
        // the program's own report, at a shorter interval than its minute
        var report = (Task)typeof(Program).GetMethod("ReportCountersAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [counters, new Log(TextWriter.Synchronized(output), LogLevel.Info), TimeSpan.FromMilliseconds(20), stop.Token])!;
        await Task.Delay(200);
        Assert.Equal("", output.ToString());
        // Before this line, about ten intervals pass with no output. After one increment, about
        // ten more pass, yet exactly one line must report it, so an unchanged count is not
        // repeated.
        counters.Add(Counter.Received);
        await Task.Delay(200);
        stop.Cancel();
        await report;
        Assert.Single(output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries), line => line.Contains("\"received\":1,"));
    }

    [Fact]
    public void TheLogFileIsRotatedAndSaysWhatItLost()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(directory, "proxy.log");
        // Each line is 68 bytes with its newline, so a file passes 100 after its second line and
        // the next line starts a new file. Eight lines fill four files, but only two old files are
        // kept.
        using (var file = LogFileWriter.Open(path, 100, 2))
        {
            for (var line = 0; line < 8; line++)
                file.WriteLine($"line {line} " + new string('x', 60));
        }
        Assert.Equal(["proxy.log", "proxy.log.1", "proxy.log.2"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
        // two lines a file: the oldest, lines 0 and 1, are gone
        Assert.StartsWith("line 6", File.ReadAllText(path));
        Assert.StartsWith("line 2", File.ReadAllText(path + ".2"));

        using (var file = LogFileWriter.Open(path, 50, 1))
        {
            // The folder is deleted while the file is open, so the next two lines cannot be
            // written. Once it exists again, the writer first logs how many lines it lost, then
            // writes on.
            Directory.Delete(directory, true);
            file.WriteLine("lost 1");
            file.WriteLine("lost 2");
            Directory.CreateDirectory(directory);
            file.WriteLine("after");
        }
        var text = File.ReadAllText(path);
        Assert.Contains("\"event\":\"log_lines_lost\",\"lines_lost\":2}\nafter\n", text);
    }

    [Fact]
    public void ASyslogLineIsCutToOneDatagram()
    {
        using var collector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var writer = new SyslogWriter(new SyslogOptions { Server = (IPEndPoint)collector.Client.LocalEndPoint! });
        // A message of 10,000 octets must still be sent, cut to one datagram of MaxMessageLength.
        Assert.True(writer.Write(LogLevel.Warn, "long", DateTime.UnixEpoch, Encoding.UTF8.GetBytes(new string('x', 10_000))));
        var from = new IPEndPoint(IPAddress.Any, 0);
        var datagram = collector.Receive(ref from);
        // The priority is facility times 8 plus severity: auth 4 × 8 + warning 4 = 36. Likewise,
        // local0 16 × 8 + info 6 = 134 in the syslog test above.
        Assert.Equal(SyslogWriter.MaxMessageLength, datagram.Length);
        // auth (4) at warning (4)
        Assert.StartsWith("<36>1 1970-01-01T00:00:00.000Z ", Encoding.ASCII.GetString(datagram));
    }
}
