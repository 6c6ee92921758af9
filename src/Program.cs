using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Accounting;
using Ixrivex.AuthProxy.Api;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Configuration;
using Ixrivex.AuthProxy.Listener;
using Ixrivex.AuthProxy.Radius;
using Ixrivex.AuthProxy.Service;
using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy;

internal static class Program
{
	private const int ExitOk = 0;
	private const int ExitUsage = 64;
	private const int ExitConfig = 2;
	private const int ExitStart = 3;
	private const int ExitValidate = 4;
	internal const int ExitFailed = 70;

	private const string ConfigPathVariable = "IXRIVEX_AUTHPROXY_CONFIG";

	private static readonly TimeSpan StopDrain = TimeSpan.FromSeconds(2);
	private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(3);

	private const string Usage = """
		Usage: ixrivex-authproxy [options]

		  --config PATH      Configuration file. Default: $IXRIVEX_AUTHPROXY_CONFIG, or /etc/ixrivex/authproxy.json
		                     (on Windows %ProgramData%\Ixrivex\AuthProxy\authproxy.json)
		  --check-config     Read and check the configuration, print the result, exit (0 = valid, 2 = not valid)
		  --validate         As --check-config, then ask the Ixrivex API for a token and the service, and each
		                     RADIUS server whether it answers. Exit: 0 = no check failed, 2 = configuration not
		                     valid, 4 = a check failed. Sends no login.
		  --log-level LEVEL  debug, info (default), warn or error
		  --log-file PATH    Write the log to this file and not to standard output. A file of 10 MB becomes
		                     PATH.1, and five older files are kept
		  --service          Run as a Windows service. Only for the command line of the service itself
		  --version          Print the version and exit
		  --help             Print this text and exit
		""";

	/// <summary>Default configuration file location for this operating system.</summary>
	internal static string DefaultConfigPath => OperatingSystem.IsWindows()
		? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"Ixrivex", "AuthProxy", "authproxy.json")
		: "/etc/ixrivex/authproxy.json";

	/// <summary>Version of the program as given by its informational version attribute.</summary>
	internal static string Version =>
		typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
			?.InformationalVersion ?? "unknown";

	public static async Task<int> Main(string[] args)
	{
		var configPath = Environment.GetEnvironmentVariable(ConfigPathVariable) is { Length: > 0 } configured
			? configured
			: DefaultConfigPath;
		var checkOnly = false;
		var validate = false;
		var service = false;
		string? logFile = null;
		var level = LogLevel.Info;

		for (var position = 0; position < args.Length; position++)
		{
			switch (args[position])
			{
				case "--version":
					Console.Out.WriteLine(Version);
					return ExitOk;
				case "--help":
					Console.Out.WriteLine(Usage);
					return ExitOk;
				case "--check-config":
					checkOnly = true;
					continue;
				case "--validate":
					validate = true;
					continue;
				case "--service":
					service = true;
					continue;
				// The "when" guard lets an option given as the last argument, with no value after
				// it, fall through to the default branch and end with the usage exit code rather
				// than reading past the array.
				case "--config" when position + 1 < args.Length:
					configPath = args[++position];
					continue;
				case "--log-file" when position + 1 < args.Length:
					logFile = args[++position];
					continue;
				// A level that does not parse, or a number that parses but names no defined level,
				// also falls to the default branch; the position is only moved past the value once
				// it has been accepted.
				case "--log-level" when position + 1 < args.Length
					&& Enum.TryParse(args[position + 1], true, out LogLevel parsed)
					&& Enum.IsDefined(parsed):
					level = parsed;
					position++;
					continue;
				default:
					Console.Error.WriteLine("Unknown or incomplete option: " + args[position]);
					Console.Error.WriteLine(Usage);
					return ExitUsage;
			}
		}

		if (service)
		{
			// A service started with a check option would never report itself started, so the
			// combination is refused before the service control manager is asked.
			if (checkOnly || validate)
			{
				Console.Error.WriteLine("--service cannot be combined with --check-config or --validate");
				return ExitUsage;
			}
			if (!OperatingSystem.IsWindows())
			{
				Console.Error.WriteLine("--service is for Windows. On other systems the proxy "
					+ "runs as it is started.");
				return ExitUsage;
			}
			return RunAsService(configPath, level, logFile);
		}

		if (validate || checkOnly)
		{
			var result = ProxyConfig.Load(configPath, Environment.GetEnvironmentVariable);
			var checkExit = PrintCheck(configPath, result);
			// With --check-config alone, or when the file is not valid, the result of the check is
			// the exit code; the network checks run only with --validate on a valid configuration.
			if (!validate || checkExit != ExitOk)
				return checkExit;

			// the settings are well formed, now whether they work: the Ixrivex service
			// is asked for a token, and each RADIUS server whether it answers. Ctrl+C
			// cancels the checks, so an answer that never comes does not leave the
			// command line hanging.
			using var interrupted = new CancellationTokenSource();
			// Setting Cancel keeps the process alive so the checks can end through the token and
			// the exit code for a failed check is returned instead of the process being killed.
			Console.CancelKeyPress += (_, e) => { e.Cancel = true; interrupted.Cancel(); };
			try
			{
				var ok = await Validation.RunAsync(result.Config!, Version, Console.Out, interrupted.Token)
					.ConfigureAwait(false);
				return ok ? ExitOk : ExitValidate;
			}
			catch (OperationCanceledException)
			{
				return ExitValidate;
			}
		}

		return await StartAsync(configPath, level, logFile, null).ConfigureAwait(false);
	}

	/// <summary>Run under the Windows service control manager.</summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static int RunAsService(string configPath, LogLevel level, string? logFile)
	{
		// The service entry point is synchronous, so the proxy is run to completion on the
		// dispatcher's thread; the exit code comes back through exitCode only when error is zero.
		var error = WindowsService.Run(run => StartAsync(configPath, level, logFile, run).GetAwaiter().GetResult(),
			ExitFailed, failure => ServiceHandlerFailed(logFile, failure), out var exitCode);

		if (error == 0)
			return exitCode;
		// 1063: the process was not started by the service control manager
		Console.Error.WriteLine(error == 1063
			? "--service: this process was not started by the Windows service control manager. "
			+ "Start the service, or run the proxy without --service."
			: "--service: the Windows service control manager could not be reached (error " + error + ").");
		return ExitStart;
	}

	/// <summary>
	/// Writes to the log file that the handler for the controls of the service could not
	/// be registered, and returns the exit code for a failed start.
	/// </summary>
	internal static int ServiceHandlerFailed(string? logFile, int error)
	{
		// Without a log file nothing is written, because a service has no console to write to.
		if (logFile != null) try
		{
			using var file = LogFileWriter.Open(logFile, LogFileWriter.DefaultMaxBytes, LogFileWriter.DefaultKeep, null);
			var log = new Log(file, LogLevel.Error, null);
			log.Error("service_failed", [
				LogField.Of("detail", "the handler for the controls of the service could not be registered"),
				LogField.Of("error", error)]);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or ArgumentException or NotSupportedException)
		{
			// the failure cannot be written anywhere else
		}

		return ExitStart;
	}

	/// <summary>
	/// <paramref name="service"/> is the run of the Windows service, or null when the proxy
	/// runs by itself.
	/// </summary>
	internal static Task<int> StartAsync(string configPath, LogLevel level, string? logFile, ServiceRun? service)
		=> StartAsync(configPath, level, logFile, service, RunAsync);

	/// <summary>
	/// Open the log file, when <paramref name="logFile"/> is given, and run
	/// <paramref name="proxy"/> with the configuration. Under the service control manager
	/// an exception of the proxy is written to the log and turned into an exit code.
	/// </summary>
	internal static async Task<int> StartAsync(string configPath, LogLevel level, string? logFile,
		ServiceRun? service, Func<ProxyConfig, Log, ServiceRun?, Task<int>> proxy)
	{
		LogFileWriter? file = null;
		if (logFile != null)
			try
			{
				file = LogFileWriter.Open(logFile, LogFileWriter.DefaultMaxBytes, LogFileWriter.DefaultKeep, null);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
				or ArgumentException or NotSupportedException)
			{
				Console.Error.WriteLine("The log file " + logFile + " cannot be opened: " + ex.GetType().Name);
				return ExitStart;
			}
		// The log file is closed only after the proxy and any failure message have been written to
		// it, so the last message of a failed service run is kept.
		using (file)
		{
			TextWriter output = file ?? Console.Out;
			try
			{
				return await LoadAndRunAsync(configPath, level, output, service, proxy).ConfigureAwait(false);
			}
			catch (Exception ex) when (service != null)
			{
				new Log(output, LogLevel.Error, null).Error("proxy_failed", [
					LogField.Of("error", ex.GetType().Name),
					LogField.Of("at", FirstFrame(ex))]);
				return ExitFailed;
			}
		}
	}

	/// <summary>
	/// Load the configuration, open syslog when it is configured, and run the proxy.
	/// </summary>
	/// <remarks>
	/// <paramref name="output"/> is what log messages are written to: the log file, or
	/// standard output.
	/// </remarks>
	private static async Task<int> LoadAndRunAsync(string configPath, LogLevel level, TextWriter output,
		ServiceRun? service, Func<ProxyConfig, Log, ServiceRun?, Task<int>> proxy)
	{
		var loaded = ProxyConfig.Load(configPath, Environment.GetEnvironmentVariable);

		SyslogWriter? syslog = null;
		// Syslog is opened before any message is logged, so warnings about the configuration reach
		// syslog too; a socket failure here stops the start with ExitStart.
		if (loaded.Config?.Syslog is { } options)
			try
			{
				syslog = new SyslogWriter(options);
			}
			catch (SocketException ex)
			{
				new Log(output, level, null).Error("syslog_failed", [
					LogField.Of("address", options.Server.ToString()),
					LogField.Of("error", ex.SocketErrorCode.ToString())]);
				return ExitStart;
			}
		using (syslog)
		{
			var log = new Log(output, level, syslog);

			foreach (var warning in loaded.Warnings)
				log.Warn("config_warning", [LogField.Of("detail", warning)]);
			// Windows keeps the environment variables of a service in the registry, where
			// every user of the machine can read them
			if (service != null && loaded.SecretsFromEnvironment.Count > 0)
				log.Warn("config_warning", [LogField.Of("detail",
					string.Join(", ", loaded.SecretsFromEnvironment)
					+ ": a secret in an environment variable of a Windows service. Windows keeps the variables of a "
					+ "service in the registry, where every user of the machine can read them. Write the secret into the "
					+ "configuration file, or use a file in the data directory (secretFile).")]);

			// Warnings are written before errors, and also when the configuration is not valid,
			// because they can explain why it failed.
			if (loaded.Config == null)
			{
				foreach (var error in loaded.Errors)
					log.Error("config_error", [LogField.Of("file", configPath), LogField.Of("detail", error)]);
				return ExitConfig;
			}

			return await proxy(loaded.Config, log, service).ConfigureAwait(false);
		}
	}

	/// <summary>The first line of a stack trace.</summary>
	/// <remarks>
	/// The first line is where the exception was thrown; it is cut to 200 characters.
	/// </remarks>
	private static string FirstFrame(Exception ex)
	{
		var stack = ex.StackTrace ?? "";
		var end = stack.AsSpan().IndexOfAny('\r', '\n');
		// An exception that was never thrown has a null stack trace and yields an empty string.
		var first = (end < 0 ? stack : stack[..end]).Trim();
		return first.Length > 200 ? first[..200] : first;
	}

	private static int PrintCheck(string configPath, ConfigResult result)
	{
		foreach (var warning in result.Warnings)
			Console.Out.WriteLine("warning: " + warning);
		foreach (var error in result.Errors)
			Console.Out.WriteLine("error: " + error);
		if (result.Config == null)
		{
			Console.Out.WriteLine(configPath + ": not valid");
			return ExitConfig;
		}
		var accounting = result.Config.Accounting;
		Console.Out.WriteLine($"{configPath}: valid, {result.Config.Clients.Count} client(s), "
			+ $"{result.Config.PasswordCheck.Servers.Count} server(s), listen {result.Config.Listen}, "
			+ $"Ixrivex API {result.Config.Ixrivex.BaseUri}, "
			+ (accounting == null
				? "accounting off"
				: $"accounting on {accounting.Listen} with {accounting.Servers?.Servers.Count ?? 0} server(s)")
			+ (result.Config.Syslog == null ? "" : $", syslog to {result.Config.Syslog.Server}"));
		return ExitOk;
	}

	private static async Task<int> RunAsync(ProxyConfig config, Log log, ServiceRun? service)
	{
		var counters = new Counters();
		// The default listener, through its accepted codes, answers only logins and status checks.
		var listenerOptions = new ListenerOptions
		{
			EndPoint = config.Listen,
			// accounting packets and any other codes are dropped
			AcceptedCodes = new HashSet<RadiusCode> { RadiusCode.AccessRequest, RadiusCode.StatusServer },
			PacketsInWork = config.PacketsInWork,
			PacketsInWorkPerClient = config.PacketsInWorkPerClient,
			DrainTimeout = StopDrain,
		};
		var serverCheck = new ServerPasswordCheck(config.PasswordCheck, counters, log, TimeProvider.System, null,
			config.Clients.Count);
		using var api = new IxrivexApi(config.Ixrivex, Version, counters, log, TimeProvider.System);
		var tracker = new LoginTracker(config.Logins, serverCheck, api, counters, log, TimeProvider.System);
		// The credential reader gets fresh random bytes on each start, so whatever it derives from
		// them does not outlive the process.
		var handler = new StatusServerHandler(
			new AuthenticationHandler(tracker, new CredentialReader(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
				counters, log),
			answerAccounting: false, counters, log, TimeProvider.System);
		using var listener = new RadiusListener(listenerOptions, config.Clients, handler, counters, log);

		// both sockets are opened before the proxy reports itself started
		var accounting = config.Accounting == null ? null : AccountingListener(config, config.Accounting, counters, log);
		using var _ = accounting;
		// The accounting listener is started only after the login listener has started; if either
		// fails, the using declarations close both before ExitStart is returned.
		if (!Start(listener, config.Listen, log) || accounting != null && !Start(accounting, config.Accounting!.Listen, log))
			return ExitStart;

		// one cancellation for the whole program: the signal, and the stop of the service,
		// shut down the listeners and the background tasks through the same token
		using var stop = new CancellationTokenSource();

		// A default registration disposes as a no-op, so the same using works with and without a
		// service.
		using var registration = service == null ? default : service.Stop.Register(stop.Cancel);
		// under the service control manager the stop comes from the service; the signals
		// only stop a proxy that runs by itself
		using var sigterm = service == null
			? PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); })
			: null;
		using var sigint = service == null
			? PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); })
			: null;

		log.Info("started", [
			LogField.Of("version", Version),
			LogField.Of("listen", listener.LocalEndPoint.ToString()),
			LogField.Of("accounting", accounting?.LocalEndPoint.ToString() ?? "off"),
			LogField.Of("syslog", config.Syslog?.Server.ToString() ?? "off"),
			LogField.Of("clients", config.Clients.Count),
			LogField.Of("server_requests_per_client", serverCheck.RequestsPerClient)]);
		// The service is reported started only after both sockets are bound, so a port already in
		// use surfaces as a failed start rather than as a running service.
		service?.Started();
		foreach (var client in config.Clients.Clients)
			log.Info("client", [
				LogField.Of("name", client.Name),
				LogField.Of("address", client.Network.ToString()),
				LogField.Of("cisco_acl_download", client.CiscoAclDownload ? "passed_without_approval" : "off")]);
		foreach (var server in config.PasswordCheck.Servers)
			log.Info("server", [
				LogField.Of("name", server.Name), LogField.Of("address", server.Target)]);
		foreach (var server in config.Accounting?.Servers?.Servers ?? [])
			log.Info("accounting_server", [
				LogField.Of("name", server.Name), LogField.Of("address", server.Target)]);
		log.Info("ixrivex_api", [
			LogField.Of("url", config.Ixrivex.BaseUri.ToString()),
			LogField.Of("service", config.Ixrivex.ServiceId),
			LogField.Of("proxy_name", config.Ixrivex.ProxyName)]);

		// the connection to the Ixrivex service is checked alongside the listeners rather
		// than before them
		var connection = api.CheckAsync(stop.Token);
		var telemetry = ReportCountersAsync(counters, log, TimeSpan.FromSeconds(60), stop.Token);
		var acceptingAccounting = accounting?.RunAsync(stop.Token) ?? Task.CompletedTask;
		// The login listener returns only after the stop token is cancelled and its packets have
		// drained for up to StopDrain; the other tasks are awaited after it, and each of them also
		// ends on the same token.
		await listener.RunAsync(stop.Token).ConfigureAwait(false);
		await acceptingAccounting.ConfigureAwait(false);
		await telemetry.ConfigureAwait(false);
		await connection.ConfigureAwait(false);
		// approvals still in progress are given a short time to be withdrawn
		if (!await tracker.WaitForApprovalsAsync(StopWait).ConfigureAwait(false))
			log.Warn("approvals_not_withdrawn", [LogField.Of("waited_ms", (long)StopWait.TotalMilliseconds)]);
		// the final counters are written once more before stopping
		WriteCounters(counters.Snapshot(), log);
		log.Info("stopped", ReadOnlySpan<LogField>.Empty);
		return ExitOk;
	}

	private static RadiusListener AccountingListener(ProxyConfig config, AccountingOptions accounting,
		Counters counters, Log log)
	{
		var listenerOptions = new ListenerOptions
		{
			EndPoint = accounting.Listen,
			// accounting requests and status checks only
			AcceptedCodes = new HashSet<RadiusCode> { RadiusCode.AccountingRequest, RadiusCode.StatusServer },
			Accounting = true,
			PacketsInWork = config.PacketsInWork,
			PacketsInWorkPerClient = config.PacketsInWorkPerClient,
			DrainTimeout = StopDrain,
		};
		// null when no server is configured
		var forwarder = accounting.Servers == null
			? null
			: new AccountingForwarder(accounting.Servers, counters, log, TimeProvider.System, null,
				config.Clients.Count);
		var handler = new StatusServerHandler(new AccountingHandler(accounting, forwarder, counters, log,
			TimeProvider.System), answerAccounting: true, counters, log, TimeProvider.System);
		return new RadiusListener(listenerOptions, config.Clients, handler, counters, log);
	}

	private static bool Start(RadiusListener listener, IPEndPoint endPoint, Log log)
	{
		try
		{
			listener.Start();
			return true;
		}
		catch (SocketException ex)
		{
			log.Error("listen_failed", [
				LogField.Of("address", endPoint.ToString()),
				LogField.Of("error", ex.SocketErrorCode.ToString())]);
			return false;
		}
	}

	/// <summary>
	/// Write the counters at each interval, and only when one of them has moved since the
	/// last report: a proxy that answers nothing produces no output at all. The totals are
	/// written, not the differences.
	/// </summary>
	private static async Task ReportCountersAsync(Counters counters, Log log, TimeSpan interval,
		CancellationToken stop)
	{
		// The first report compares against the counters at start, so a proxy that handles nothing
		// writes no report until shutdown.
		var previous = counters.Snapshot();
		try
		{
			while (true)
			{
				await Task.Delay(interval, stop).ConfigureAwait(false);
				var current = counters.Snapshot();
				// The totals are compared in full; when any counter changes, all of them are
				// written and become the new baseline.
				if (current.AsSpan().SequenceEqual(previous))
					continue;
				WriteCounters(current, log);
				previous = current;
			}
		}
		catch (OperationCanceledException)
		{
			// the shutdown
		}
	}

	/// <summary>Write all counters as the fields of one message.</summary>
	private static void WriteCounters(long[] values, Log log)
	{
		var fields = new LogField[values.Length];
		for (var position = 0; position < values.Length; position++)
			fields[position] = LogField.Of(Counters.Name((Counter)position), values[position]);
		log.Info("counters", fields);
	}
}
