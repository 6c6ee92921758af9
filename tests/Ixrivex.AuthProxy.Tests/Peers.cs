/*
 * Shared fixtures for the integration tests: fixed secrets and ports, free-port lookup, rewriting
 * the example configuration, the stub management server, radclient runs, and one FreeRADIUS
 * process for the whole run. FreeRADIUS starts lazily, so every test class that calls
 * EnsureFreeRadius shares the same process, and the process is killed when the test process exits.
 * RunningProxy runs Program.StartAsync in this process with a ServiceRun. The token of that
 * ServiceRun stops the proxy, and its callback marks the start, so a test can wait for startup,
 * read the log while the proxy writes it, and collect the exit code. Parallel test runs are turned
 * off for the assembly because the tests share FreeRADIUS on a fixed port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Servers;
using Ixrivex.AuthProxy.Service;
using Ixrivex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrivex.AuthProxy.Tests;

/// <summary>The peers of the proxy in the tests: FreeRADIUS, the Ixrivex stand-in, radclient, and the proxy itself.</summary>
internal static class Peers
{
    public const string UpstreamSecret = "upstream-secret-0123456789";
    public const string GatewaySecret = "gateway-secret-0123456789";
    /// <summary>
    /// Default port of Upstream, and the only port the startup probe in StartFreeRadius asks.
    /// </summary>
    public const int FreeRadiusPort = 18120;

    /// <summary>
    /// Lazy in its default thread-safe mode runs StartFreeRadius at most once. If it throws, Lazy
    /// keeps the exception, so later calls rethrow it instead of retrying.
    /// </summary>
    private static readonly Lazy<Process?> s_freeRadius = new(StartFreeRadius);

    /// <summary>
    /// Computed once, when the type is first used. FindRoot walks up from the test binaries to the
    /// folder that holds the solution file.
    /// </summary>
    public static string Root { get; } = FindRoot();

    public static string ExamplePath => Path.Combine(Root, "examples", "authproxy.json");

    /// <summary>Starts FreeRADIUS with tests/freeradius once for the whole run, unless one already answers.</summary>
    public static void EnsureFreeRadius() => _ = s_freeRadius.Value;

    public static RadiusServer Upstream(int port = FreeRadiusPort) =>
        new("freeradius", new IPEndPoint(IPAddress.Loopback, port), new SharedSecret(UpstreamSecret));

    /// <summary>A port on 127.0.0.1 that nothing uses now.</summary>
    public static int FreePort(SocketType type = SocketType.Dgram)
    {
        // Binding to port 0 lets the operating system choose an unused port. The socket is
        // disposed on return, which releases the port for the caller to bind.
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public static int Port(JsonObject config) => (int)config["listen"]!["port"]!;

    public static int AccountingPort(JsonObject config) => (int)config["accounting"]!["listen"]!["port"]!;

    /// <summary>The example configuration, on ports of its own, for a stand-in at <paramref name="apiPort"/>.</summary>
    public static JsonObject ExampleConfig(int apiPort)
    {
        // Each call gets fresh listen and accounting ports, so one test can run two proxies in
        // turn, and the API URL is pointed at the stub's port.
        var config = JsonNode.Parse(File.ReadAllText(ExamplePath))!.AsObject();
        config["listen"]!["port"] = FreePort();
        config["accounting"]!["listen"]!["port"] = FreePort();
        config["ixrivex"]!["url"] = $"http://127.0.0.1:{apiPort}/api/";
        return config;
    }

    public static string WriteConfig(JsonObject config)
    {
        // A new temporary folder for each configuration, because RunningProxy writes proxy.log
        // next to it and each run needs its own log.
        var path = Path.Combine(Directory.CreateTempSubdirectory("authproxy-").FullName, "authproxy.json");
        File.WriteAllText(path, config.ToJsonString());
        return path;
    }

    /// <summary>The stand-in of the Ixrivex Management Server with the example's service and API client.</summary>
    public static (IxrivexServer Server, StringWriter Output) StartStub(int port, params StubUser[] users)
    {
        // Collects what the stub writes, and is returned so the test can inspect it.
        var output = new StringWriter();
        var server = new IxrivexServer($"http://127.0.0.1:{port}/api/", "vpn-service", "authproxy-client",
            "client-secret-0123456789", users, output);
        server.Start();
        return (server, output);
    }

    /// <summary>Runs radclient as the gateway; what it printed.</summary>
    public static string Radclient(int port, string command, string attributes, string secret = GatewaySecret, int timeout = 10)
    {
        // The secret is the last argument; the attributes go in on standard input, which is closed
        // so radclient sees the end of them.
        using var process = Process.Start(new ProcessStartInfo("radclient", $"-x -t {timeout} -r 1 127.0.0.1:{port} {command} {secret}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.StandardInput.WriteLine(attributes);
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to its end. If
        // radclient fills one pipe while the other is being drained, it blocks and the test hangs.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    private static Process? StartFreeRadius()
    {
        // Runs in the foreground with tests/freeradius as its configuration folder, resolved from
        // the repository root.
        var process = Process.Start(new ProcessStartInfo("freeradius", "-f -d tests/freeradius")
        {
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        // Stops FreeRADIUS when the test process ends; Process.Start may return null, hence the
        // null check.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process?.Kill();
        // Each try waits up to 300 ms for an answer and then sleeps 200 ms. Fifty tries therefore
        // give FreeRADIUS about 25 seconds before the start fails.
        var options = new ServerListOptions { Timeout = TimeSpan.FromMilliseconds(300), Tries = 1 };
        for (var wait = 0; wait < 50; wait++)
        {
            // Blocks on the probe because a Lazy factory is synchronous; [0] is the result for the
            // only server asked.
            if (StatusProbe.AskAsync(Upstream(), options, CancellationToken.None).Result[0].Answer == StatusAnswer.Answered)
                return process;
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("FreeRADIUS does not answer on 127.0.0.1:18120");
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Ixrivex.AuthProxy.sln")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>The proxy run by Program.StartAsync, with a ServiceRun of the test's making in the service manager's place.</summary>
internal sealed class RunningProxy : IAsyncDisposable
{
    /// <summary>
    /// Its token goes into the ServiceRun; cancelling it is how StopAsync ends Program.StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A completed task until StartAsync assigns the real run, so Exit and StopAsync never see
    /// null.
    /// </summary>
    private Task<int> _run = Task.FromResult(0);

    private RunningProxy(string logFile) => LogFile = logFile;

    public string LogFile { get; }

    public bool Started { get; private set; }

    public static async Task<RunningProxy> StartAsync(JsonObject config, LogLevel level = LogLevel.Info)
    {
        var path = Peers.WriteConfig(config);
        var proxy = new RunningProxy(Path.Combine(Path.GetDirectoryName(path)!, "proxy.log"));
        // Continuations run asynchronously, so StartAsync does not resume inline on the proxy's
        // thread inside the started callback.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        proxy._run = Task.Run(() => Program.StartAsync(path, level, proxy.LogFile,
            new ServiceRun(proxy._stop.Token, () => { proxy.Started = true; started.TrySetResult(); })));
        // Returns as soon as the proxy reports its start, the run ends (for example, on a
        // configuration error), or 10 seconds pass. A timeout does not throw, so callers check
        // Started or Exit.
        await Task.WhenAny(started.Task, proxy._run, Task.Delay(10_000));
        return proxy;
    }

    public Task<int> Exit => _run;

    /// <summary>The log lines so far.</summary>
    public string Log()
    {
        // The proxy still holds the file open for writing, so it must be opened with read-write
        // sharing, and with delete sharing so a rotation can still replace it.
        using var file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(file).ReadToEnd();
    }

    /// <summary>The log lines once one of them holds <paramref name="text"/>, or after ten seconds.</summary>
    public async Task<string> LogOnceAsync(string text)
    {
        // Polls every 100 ms, at most 100 times, which gives the ten seconds.
        for (var wait = 0; wait < 100 && !Log().Contains(text); wait++)
            await Task.Delay(100);
        return Log();
    }

    public async Task<int> StopAsync()
    {
        // Cancels the service token, then returns the exit code of the run.
        _stop.Cancel();
        return await _run;
    }

    public async ValueTask DisposeAsync()
    {
        // The stop is awaited before the token source is disposed, because the run still observes
        // the token until it ends.
        await StopAsync();
        _stop.Dispose();
    }
}
