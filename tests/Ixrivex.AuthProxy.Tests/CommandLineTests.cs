/*
 * Tests Program.Main's command line and the rules ProxyConfig.Load enforces. Run swaps Console.Out
 * and Console.Error for string writers for one Main call and restores them afterwards. Load merges
 * a JSON patch into the example configuration, writes the result to a temporary directory and
 * loads it with an injected environment lookup, so each rule is tested against a file that is
 * otherwise valid. The exit codes seen are 0 for success, 2 for a configuration that cannot be
 * read or is not valid, and 64 for usage errors.
 */
using System.Text.Json.Nodes;
using Ixrivex.AuthProxy.Configuration;

namespace Ixrivex.AuthProxy.Tests;

/// <summary>The command line through Program.Main, and the rules of the configuration file.</summary>
public class CommandLineTests
{
    /// <summary>Runs Program.Main; its exit code and what it printed to standard output and standard error.</summary>
    internal static (int Exit, string Output, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOutput, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Main is async; blocking on it keeps the redirected writers in place until it has
            // finished printing.
            return (Program.Main(args).GetAwaiter().GetResult(), output.ToString(), error.ToString());
        }
        finally
        {
            // Restores the real console even when Main throws, so later output is not captured
            // here.
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    /// <summary>The example configuration with <paramref name="patch"/> merged into it: objects merge, everything else replaces.</summary>
    private static ConfigResult Load(string patch, Func<string, string?>? environment = null, string? directory = null)
    {
        // Merges recursively. Where both sides hold an object under a name, it descends into them;
        // otherwise the patch value, a JSON null included, replaces the target's. Example:
        // {"ixrivex": {"clientSecret": null}} keeps the other ixrivex settings and sets only
        // clientSecret to null.
        static void Merge(JsonObject target, JsonObject patch)
        {
            foreach (var (name, value) in patch.ToArray())
            {
                // A JsonNode can have only one parent, so each value is detached from the patch
                // before it is attached to the target. ToArray copies the entries first, so
                // removing them inside the loop is allowed.
                patch.Remove(name);
                if (value is JsonObject inner && target[name] is JsonObject existing)
                    Merge(existing, inner);
                else
                    target[name] = value;
            }
        }
        var config = JsonNode.Parse(File.ReadAllText(Peers.ExamplePath))!.AsObject();
        Merge(config, JsonNode.Parse(patch)!.AsObject());
        // A fresh temporary directory is used unless one is given, and a relative secretFile is
        // then found beside the file written here.
        var path = Path.Combine(directory ?? Directory.CreateTempSubdirectory().FullName, "authproxy.json");
        File.WriteAllText(path, config.ToJsonString());
        // With no lookup given, every environment variable reads as unset.
        return ProxyConfig.Load(path, environment ?? (_ => null));
    }

    [Fact]
    public void HelpVersionAndUsageErrors()
    {
        var help = Run("--help");
        Assert.Equal(0, help.Exit);
        Assert.Contains("Usage: ixrivex-authproxy [options]", help.Output);
        Assert.Equal((0, "2.0.0"), (Run("--version").Exit, Run("--version").Output.Trim()));
        // Each case must exit with 64 and print the usage on standard error: an unknown option,
        // --config with no value, and a log level that is not one of the known names.
        foreach (var wrong in new[] { new[] { "--verbose" }, ["--config"], ["--log-level", "loud"] })
        {
            var refused = Run(wrong);
            Assert.Equal(64, refused.Exit);
            Assert.Contains("Usage: ixrivex-authproxy", refused.Error);
        }
    }

    [Fact]
    public void TheServiceOptionIsForWindowsAndNotWithAChecks()
    {
        // This expects the message for systems other than Windows, so it holds only when the tests
        // run off Windows.
        Assert.Equal((64, "--service is for Windows. On other systems the proxy runs as it is started."),
            (Run("--service").Exit, Run("--service").Error.Trim()));
        Assert.Contains("cannot be combined", Run("--service", "--check-config").Error);
    }

    [Fact]
    public void CheckConfigSaysWhatTheExampleRuns()
    {
        var (exit, output, _) = Run("--check-config", "--config", Peers.ExamplePath);
        Assert.Equal(0, exit);
        // The summary counts the example's clients and servers and shows its listen address, API
        // url and accounting listener.
        Assert.Contains(": valid, 1 client(s), 1 server(s), listen 127.0.0.1:1812, Ixrivex API http://127.0.0.1:8480/api/, "
            + "accounting on 127.0.0.1:1813 with 1 server(s)", output);
    }

    [Theory]
    [InlineData("""{"clients": [{"name": "gw", "address": "10.0.0.1/8", "secret": "s"}], "ixrivex": null}""",
        "address must be an IP address or a network", "ixrivex: the section is required")]
    [InlineData("""{"clients": [{"name": "gw", "address": "10.0.0.1", "secret": "s", "sharedKey": "s"}]}""",
        "unknown setting", "path $.clients[0].sharedKey")]
    [InlineData("""{"listen": {"port": 1812, """, "bad JSON", "not valid")]
    public void CheckConfigListsTheErrorsOfAFileThatIsNotValid(string text, string error, string other)
    {
        // For the first two cases, the example's text without its outer braces (Trim()[1..^1]) is
        // inserted just after the case's opening brace, followed by a comma, so the case's own
        // settings come after it.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "authproxy.json");
        // the first two replace the example's settings of the same name
        File.WriteAllText(path, text.StartsWith("{\"listen") ? text : text.Insert(1, File.ReadAllText(Peers.ExamplePath).Trim()[1..^1] + ","));
        var (exit, output, _) = Run("--check-config", "--config", path);
        // Both expected texts must appear, so a file with two problems reports both of them.
        Assert.Equal(2, exit);
        Assert.Contains(error, output);
        Assert.Contains(other, output);
        Assert.Contains(path + ": not valid", output);
    }

    [Fact]
    public void CheckConfigSaysWhenTheFileCannotBeRead()
    {
        var (exit, output, _) = Run("--check-config", "--config", "/nonexistent/authproxy.json");
        Assert.Equal(2, exit);
        // The message names the exception type, here the one for a directory that does not exist.
        Assert.Contains("error: cannot read /nonexistent/authproxy.json: DirectoryNotFoundException", output);
    }

    /// <summary>
    /// The first case shows that names are compared regardless of case (gw and GW) and that an
    /// address with no prefix is read as a /32 network. The fourth shows that ports 0 and 65536 are
    /// both out of range.
    /// </summary>
    [Theory]
    [InlineData("""{"clients": [{"name": "gw", "address": "127.0.0.1", "secret": "s"}, {"name": "GW", "address": "127.0.0.1", "secret": "s"}]}""",
        "client \"GW\": the name is used more than once", "client \"GW\": address 127.0.0.1/32 is listed more than once")]
    [InlineData("""{"clients": [{"name": "gw", "address": "127.0.0.1", "secret": "s", "secretFile": "s.txt"}]}""",
        "client \"gw\": give exactly one of secret, secretEnv or secretFile", null)]
    [InlineData("""{"passwordCheck": {"servers": [{"name": "a", "address": "127.0.0.1", "secret": "s"}, {"name": "b", "address": "127.0.0.1", "secret": "s"}]}}""",
        "server \"b\": address 127.0.0.1 with port 1812 is listed more than once", null)]
    [InlineData("""{"listen": {"port": 0}, "passwordCheck": {"servers": [{"name": "a", "address": "radius.example", "port": 65536, "secret": "s"}]}}""",
        "listen.port must be between 1 and 65535", "server \"a\": port must be between 1 and 65535")]
    [InlineData("""{"listen": {"address": "0.0.0.0"}, "accounting": {"listen": {"address": "127.0.0.1", "port": 1812}}}""",
        "accounting.listen: port 1812 is the port of listen", null)]
    [InlineData("""{"log": {"syslog": {"address": "syslog.example"}}}""", "log.syslog.address is not an IP address written in full", null)]
    [InlineData("""{"log": {"syslog": {"address": "224.0.0.1", "facility": "mail2"}}}""",
        "log.syslog.address must be the address of one host", "log.syslog.facility is not a facility name")]
    [InlineData("""{"ixrivex": {"allowInsecureHttp": false}}""", "ixrivex.url must start with https://", null)]
    [InlineData("""{"ixrivex": {"url": "https://user@mfa.example/api"}}""", "ixrivex.url must not contain a user name", null)]
    public void TheConfigurationRulesRefuseWhatCannotWork(string patch, string error, string? other)
    {
        // A load with errors must give no configuration at all, and both expected lines must
        // appear; when other is null, the first line is checked twice.
        var result = Load(patch);
        Assert.Null(result.Config);
        Assert.Contains(result.Errors, e => e.StartsWith(error, StringComparison.Ordinal));
        Assert.Contains(result.Errors, e => e.StartsWith(other ?? error, StringComparison.Ordinal));
    }

    [Fact]
    public void SecretsComeFromTheEnvironmentAndFromFilesBesideTheConfiguration()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "gateway.secret"), "from-the-file\r\n");
        var result = Load("""
            {"clients": [{"name": "gw", "address": "127.0.0.1", "secretFile": "gateway.secret"}],
             "ixrivex": {"url": "https://mfa.example/api", "clientSecret": null, "clientSecretEnv": "API_SECRET"}}
            """, name => name == "API_SECRET" ? "from-the-environment" : null, directory);
        Assert.NotNull(result.Config);
        // The file's trailing CR LF is not part of the secret, and secrets are compared as UTF-8
        // bytes.
        Assert.Equal("from-the-file"u8.ToArray(), result.Config.Clients.Clients[0].Secret.Octets.ToArray());
        Assert.Equal("from-the-environment"u8.ToArray(), result.Config.Ixrivex.ClientSecret.Octets.ToArray());
        // Names each setting whose secret came from the environment.
        Assert.Equal(["clientSecretEnv of ixrivex"], result.SecretsFromEnvironment);
        // A trailing slash is added to the url, so relative API paths resolve beneath /api/ rather
        // than replacing its last segment.
        Assert.Equal("https://mfa.example/api/", result.Config.Ixrivex.BaseUri.ToString());

        // Here the default lookup is used, where nothing is set.
        var unset = Load("""{"ixrivex": {"clientSecret": null, "clientSecretEnv": "API_SECRET"}}""");
        Assert.Contains("ixrivex: the environment variable named in clientSecretEnv is not set", unset.Errors);
        Assert.Contains("client \"gw\": cannot read the file named in secretFile (FileNotFoundException)",
            Load("""{"clients": [{"name": "gw", "address": "127.0.0.1", "secretFile": "missing"}]}""").Errors);
    }
}
