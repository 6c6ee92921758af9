/*
 * Turns a JSON configuration file into a checked ProxyConfig, or into a list of errors and
 * warnings gathered in a ConfigResult. Load reads the bytes and deserializes them through a
 * source-generated JSON context. It then hands each section to a Read helper. Each helper records
 * its own errors in the shared ConfigResult and returns null or a fallback instead of throwing, so
 * one pass reports every problem. A secret can be written inline, read from an environment
 * variable through the injected environment function, or read from a file found relative to the
 * configuration file's directory. A ProxyConfig is built only when no error was recorded at all.
 */
using Ixrivex.AuthProxy.Accounting;
using Ixrivex.AuthProxy.Api;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Servers;
using System.Net;
using System.Text.Json;

namespace Ixrivex.AuthProxy.Configuration;

/// <summary>
/// Settings read from the configuration file.
///
/// Version 1.2.x took its settings from the environment. 2.0 reads a file, so
/// settings of version 1.2.x found in the environment are named when the file
/// cannot be read.
///
/// Nothing waits on a server or on the Ixrivex API when the file is read.
/// </summary>
public sealed class ProxyConfig
{
    /// <summary>
    /// Standard RADIUS authentication port, used for listen and for password-check servers when no
    /// port is given. Accounting uses AccountingOptions.DefaultPort instead.
    /// </summary>
    public const int DefaultPort = 1812;
    /// <summary>
    /// Fallbacks for limits.packetsInWork and limits.packetsInWorkPerClient. A value given in the
    /// file must lie in 1 to 65536, as ReadLimit checks.
    /// </summary>
    public const int DefaultPacketsInWork = 2048;
    public const int DefaultPacketsInWorkPerClient = 512;

    /// <summary>
    /// Upper bound for client, server and proxy names in IsValidName, and also the cut-off
    /// DefaultProxyName applies to the machine name.
    /// </summary>
    public const int MaxNameLength = 64;
    /// <summary>
    /// Applies to each server list on its own, so the password check and accounting may each list
    /// this many.
    /// </summary>
    public const int MaxServers = 8;
    /// <summary>
    /// Upper bound for serviceId and clientId in IsValidId.
    /// </summary>
    public const int MaxIdLength = 128;

    /// <summary>
    /// Environment variable names that are probed only when the file cannot be read, so that the
    /// error can name those that are set. No setting is ever taken from them.
    /// </summary>
    static readonly string[] SettingsOfOneTwo =
    [
        "IXRIVEX_HOST", "IXRIVEX_ACCESS_ID", "ADDRESS_SECRET_IN",
        "DOWNSTREAM_ADDRESS", "SECRET_OUT"
    ];

    /// <summary>
    /// Private, so a ProxyConfig comes only out of Load, after every section has passed its checks.
    /// </summary>
    private ProxyConfig(
        IPEndPoint listen,
        int packetsInWork,
        int packetsInWorkPerClient,
        LoginOptions logins,
        PasswordCheckOptions passwordCheck,
        IxrivexApiOptions ixrivex,
        AccountingOptions? accounting,
        SyslogOptions? syslog,
        ClientTable clients)
    {
        Listen = listen;
        PacketsInWork = packetsInWork;
        PacketsInWorkPerClient = packetsInWorkPerClient;
        Logins = logins;
        PasswordCheck = passwordCheck;
        Ixrivex = ixrivex;
        Accounting = accounting;
        Syslog = syslog;
        Clients = clients;
    }

    /// <summary>
    /// The authentication socket address. ReadAccounting compares its own address with this one to
    /// keep the two sockets apart.
    /// </summary>
    public IPEndPoint Listen { get; }
    public int PacketsInWork { get; }
    public int PacketsInWorkPerClient { get; }
    public LoginOptions Logins { get; }
    public PasswordCheckOptions PasswordCheck { get; }
    public IxrivexApiOptions Ixrivex { get; }
    /// <summary>
    /// Null in a loaded configuration only when the file has no accounting section. Every other
    /// null return from ReadAccounting comes with an error, and then no ProxyConfig is built.
    /// </summary>
    public AccountingOptions? Accounting { get; }

    /// <summary>Off when the section is missing.</summary>
    public SyslogOptions? Syslog { get; }
    /// <summary>
    /// Load builds this only from a non-empty client list, because an empty list adds an error.
    /// </summary>
    public ClientTable Clients { get; }

    /// <summary>Reads and checks the configuration file. Never waits on the network.</summary>
    public static ConfigResult Load(string path, Func<string, string?> environment)
    {
        // environment maps a variable name to its value, with null for an unset variable. Load and
        // ReadSecret call it in place of reading the process environment directly.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(environment);

        // Errors, warnings and the names of secrets taken from the environment collect here.
        // Config stays unset unless no error is recorded.
        var result = new ConfigResult();
        byte[] bytes;
        // Only I/O and permission failures become an error here. Any other exception from reading
        // the file leaves Load.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception's type name is reported, not its message.
            result.Errors.Add($"cannot read {path}: {ex.GetType().Name}");

            // The settings of version 1.2.x left in the environment are named, not silently lost.
            var leftovers = SettingsOfOneTwo.Where(name => !string.IsNullOrEmpty(environment(name))).ToArray();
            // The hint is added as a second error, and only when at least one of those variables
            // holds a non-empty value.
            if (leftovers.Length > 0)
                result.Errors.Add($"the environment has settings of version 1.2.x ({string.Join(", ", leftovers)}). Version 2.0 does not read them: it needs a configuration file. See \"Upgrading from version 1\" in the manual (on Windows also \"Coming from 1.2.x\" in INSTALL.txt)");
            // Without a file nothing further is checked, so Config stays unset.
            return result;
        }

        ConfigFile? file;
        // Deserialization goes through the source-generated ConfigJsonContext. Any JsonException
        // it raises ends loading with a single error.
        try { file = JsonSerializer.Deserialize(bytes, ConfigJsonContext.Default.ConfigFile); }
        catch (JsonException ex)
        {
            // JsonException gives zero-based positions, so one is added to print them the way an
            // editor counts. A missing path is shown as $, the JSON root.
            result.Errors.Add($"not valid: unknown setting, wrong value type or bad JSON at line {ex.LineNumber + 1}, position {ex.BytePositionInLine + 1} (path {ex.Path ?? "$"})");
            return result;
        }
        // A document that is only the JSON null literal deserializes to null without throwing, and
        // is reported here.
        if (file is null)
        {
            result.Errors.Add("the file is empty");
            return result;
        }

        // Everything is checked even when something fails: one start reports
        // every wrong setting instead of letting them come out one at a time.
        var listen = ReadListen(file.Listen, "listen", "0.0.0.0", DefaultPort, result);
        // A missing limits section or setting yields the default. An out-of-range value adds an
        // error and still yields the default, so later checks can run.
        var packetsInWork = ReadLimit(file.Limits?.PacketsInWork, DefaultPacketsInWork, "limits.packetsInWork", result);
        var packetsInWorkPerClient = ReadLimit(file.Limits?.PacketsInWorkPerClient, DefaultPacketsInWorkPerClient, "limits.packetsInWorkPerClient", result);
        // Allowed ranges: timeout 5 to 300 seconds, reply cache 5 to 60, approval reuse 0 to 60,
        // and 1 to 60 pushes per minute. A zero approval reuse is accepted.
        var logins = new LoginOptions
        {
            LoginTimeout = TimeSpan.FromSeconds(ReadNumber(file.Logins?.TimeoutSeconds, LoginOptions.DefaultTimeoutSeconds, 5, 300, "logins.timeoutSeconds", result)),
            ReplyCacheTime = TimeSpan.FromSeconds(ReadNumber(file.Logins?.ReplyCacheSeconds, LoginOptions.DefaultReplyCacheSeconds, 5, 60, "logins.replyCacheSeconds", result)),
            ApprovalReuseTime = TimeSpan.FromSeconds(ReadNumber(file.Logins?.ApprovalReuseSeconds, LoginOptions.DefaultApprovalReuseSeconds, 0, 60, "logins.approvalReuseSeconds", result)),
            PushesPerMinute = ReadNumber(file.Logins?.PushesPerMinute, LoginOptions.DefaultPushesPerMinute, 1, 60, "logins.pushesPerMinute", result)
        };

        // Secrets in files are read relative to the configuration file, so the
        // set-up does not depend on where the service is started from.
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        // The password-check defaults of 3 seconds and 2 tries are written here. A missing server
        // list is an error for the password check, unlike for accounting.
        var passwordCheck = new PasswordCheckOptions
        {
            Timeout = TimeSpan.FromSeconds(ReadNumber(file.PasswordCheck?.TimeoutSeconds, 3, 1, 30, "passwordCheck.timeoutSeconds", result)),
            Tries = ReadNumber(file.PasswordCheck?.Tries, 2, 1, 10, "passwordCheck.tries", result),
            Servers = ReadServers(file.PasswordCheck?.Servers, "passwordCheck.servers", accounting: false, baseDirectory, environment, result)
        };
        // The login timeout is passed in so that the API request lifetime equals it.
        var ixrivex = ReadIxrivex(file.Ixrivex, logins.LoginTimeout, baseDirectory, environment, result);
        var accounting = ReadAccounting(file.Accounting, listen, baseDirectory, environment, result);
        var syslog = ReadSyslog(file.Log?.Syslog, result);
        var clients = ReadClients(file.Clients, baseDirectory, environment, result);

        // The worst wait in seconds when no password server answers. For example, 2 servers with 2
        // tries of 3 seconds gives 2 x 2 x 3 = 12. The server count is zero when the list failed,
        // but then an error exists and the check below is skipped.
        var worstReply = passwordCheck.Servers.Count * passwordCheck.Tries * passwordCheck.Timeout.TotalSeconds;
        // The warning is checked and the configuration built only when there is no error at all,
        // so a caller sees Config set exactly when Errors is empty.
        if (result.Errors.Count == 0)
        {
            // For example, with a 10-second login timeout, a worst wait of 12 seconds adds this
            // warning.
            if (worstReply > logins.LoginTimeout.TotalSeconds)
            {
                // A warning, not an error: the configuration still loads.
                result.Warnings.Add($"passwordCheck: with no server answering a request waits {worstReply:0} seconds (servers x tries x timeoutSeconds, " +
                    $"and that again for each further address of a host name), longer than logins.timeoutSeconds ({logins.LoginTimeout.TotalSeconds:0}). " +
                    "The gateway will have given up long before.");
            }

            // Reaching this point with no errors means ReadListen and ReadIxrivex returned
            // values, because each of them adds an error whenever it returns null; that is what
            // makes the null-forgiving operators hold.
            result.Config = new ProxyConfig(listen!, packetsInWork, packetsInWorkPerClient, logins,
                passwordCheck, ixrivex!, accounting, syslog, new ClientTable(clients));
        }
        return result;
    }

    /// <summary>
    /// Serves both the main listen and, with its own setting prefix and defaults,
    /// accounting.listen. A missing address or port falls back to the given default. Both values
    /// are checked, so one call may add two errors, and null is returned if either fails.
    /// </summary>
    static IPEndPoint? ReadListen(ListenSection? section, string setting, string defaultAddress, int defaultPort, ConfigResult result)
    {
        var address = section?.Address ?? defaultAddress;
        var port = section?.Port ?? defaultPort;
        var ok = true;

        // Any form IPAddress.TryParse accepts, IPv4 or IPv6, is taken for a listen address. Server
        // addresses go through a stricter spelling check.
        if (!IPAddress.TryParse(address, out var ip))
        {
            result.Errors.Add($"{setting}.address is not an IP address");
            ok = false;
        }
        if (port is < 1 or > 65535)
        {
            result.Errors.Add($"{setting}.port must be between 1 and 65535");
            ok = false;
        }
        // ip is non-null whenever ok is still true, since a failed parse sets ok to false.
        return ok ? new IPEndPoint(ip!, port) : null;
    }

    /// <summary>
    /// Returns null both when the section is absent and when any syslog setting fails. Only the
    /// second case records errors, and every setting is checked before returning.
    /// </summary>
    static SyslogOptions? ReadSyslog(SyslogSection? section, ConfigResult result)
    {
        // Without the section nothing is sent to syslog.
        if (section is null) return null;

        var ok = true;
        // Stays null unless every address check passes. It is read only when ok is still true at
        // the end.
        IPAddress? server = null;

        // The address names one host and is written in full: no network, no
        // host name, no port, no brackets and no zone. A link-local IPv6
        // address cannot be reached without a zone, so it is refused too.
        if (section.Address is null)
        {
            result.Errors.Add("log.syslog.address is missing");
            ok = false;
        }
        else if (section.Address.Contains('/', StringComparison.Ordinal) ||
                 !ClientTable.TryParseNetwork(section.Address, out var parsed))
        {
            result.Errors.Add("log.syslog.address is not an IP address written in full (a host name, a port, brackets or a zone are not taken here)");
            ok = false;
        }
        else if (!RadiusServer.IsHostAddress(parsed!.BaseAddress))
        {
            result.Errors.Add("log.syslog.address must be the address of one host");
            ok = false;
        }
        else if (parsed.BaseAddress.IsIPv6LinkLocal)
        {
            result.Errors.Add("log.syslog.address is a link-local IPv6 address, which cannot be reached without a zone");
            ok = false;
        }
        else server = parsed.BaseAddress;

        // The host name is passed on as written once it is printable ASCII
        // without spaces and of a length a syslog header takes.
        const int MaxHostNameLine = 255;
        var host = section.HostName;
        // Accepts only characters 0x21 to 0x7E. The test c <= ' ' drops spaces and control
        // characters, and c > '~' drops DEL and anything outside ASCII. A hostName left out stays
        // null and passes.
        if (host is not null && (host.Length is 0 or > MaxHostNameLine || host.Any(c => c <= ' ' || c > '~')))
        {
            result.Errors.Add($"log.syslog.hostName must be 1 to {MaxHostNameLine} printable ASCII characters without spaces");
            ok = false;
        }

        // Port and facility fall back to the SyslogOptions defaults when absent. The defaults
        // still go through the same checks.
        var port = section.Port ?? SyslogOptions.DefaultPort;
        if (port is < 1 or > 65535)
        {
            result.Errors.Add("log.syslog.port must be between 1 and 65535");
            ok = false;
        }

        if (!SyslogOptions.TryParseFacility(section.Facility ?? SyslogOptions.DefaultFacility, out var facility))
        {
            result.Errors.Add("log.syslog.facility is not a facility name; known are " + string.Join(", ", SyslogOptions.Facilities));
            ok = false;
        }

        // server! holds because ok is false whenever server was left null.
        return ok ? new SyslogOptions
        {
            Server = new IPEndPoint(server!, port),
            Facility = facility,
            HostName = host
        } : null;
    }

    static AccountingOptions? ReadAccounting(AccountingSection? section, IPEndPoint? mainListen, string? baseDirectory, Func<string, string?> environment, ConfigResult result)
    {
        // Accounting is off until the section is there.
        if (section is null) return null;

        // Defaults to the address of listen and port 1813; two sockets cannot share one port.
        var listen = ReadListen(section.Listen, "accounting.listen",
            mainListen?.Address.ToString() ?? "0.0.0.0", AccountingOptions.DefaultPort, result);
        // Binding 1812 and 0.0.0.0:1812 (or :::1812) is one socket conflict, and is caught here.
        if (listen is not null && mainListen is not null && listen.Port == mainListen.Port &&
            (listen.Address.Equals(mainListen.Address) || IsAnyAddress(listen.Address) || IsAnyAddress(mainListen.Address)))
        {
            result.Errors.Add($"accounting.listen: port {listen.Port} is the port of listen. Accounting needs a port of its own ({AccountingOptions.DefaultPort} unless given)");
            listen = null;
        }

        // Timeout and tries are read even without servers, so wrong values are still reported.
        // They are used only when servers exist.
        var timeoutSeconds = ReadNumber(section.TimeoutSeconds, 3, 1, 30, "accounting.timeoutSeconds", result);
        var tries = ReadNumber(section.Tries, 2, 1, 10, "accounting.tries", result);
        // An empty or missing list is no error for accounting. Servers below is then null, and the
        // options carry no server settings.
        var servers = ReadServers(section.Servers, "accounting.servers", accounting: true, baseDirectory, environment, result);

        // A failed listen makes the whole accounting result null. The error recorded for it
        // already keeps Load from building a configuration.
        return listen is null ? null : new AccountingOptions
        {
            Listen = listen,
            Servers = servers.Count == 0 ? null : new AccountingServerOptions
            {
                Servers = servers,
                Timeout = TimeSpan.FromSeconds(timeoutSeconds),
                Tries = tries
            }
        };
    }

    static bool IsAnyAddress(IPAddress address) => address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// Both packet limits share the range 1 to 65536.
    /// </summary>
    static int ReadLimit(int? value, int fallback, string setting, ConfigResult result) =>
        ReadNumber(value, fallback, 1, 65536, setting, result);

    /// <summary>
    /// Null means not set and yields the fallback silently. An out-of-range value also yields the
    /// fallback, but records an error with the inclusive bounds. For example,
    /// logins.pushesPerMinute of 90 gives "logins.pushesPerMinute must be between 1 and 60" and the
    /// default.
    /// </summary>
    static int ReadNumber(int? value, int fallback, int min, int max, string setting, ConfigResult result)
    {
        if (value is null) return fallback;
        if (value < min || value > max)
        {
            result.Errors.Add($"{setting} must be between {min} and {max}");
            return fallback;
        }
        return value.Value;
    }

    /// <summary>
    /// The section is required: its absence gives an error and a null result, which alone stops
    /// Load from building a configuration. Otherwise every setting is checked, ok gathers the
    /// failures, and options are built only if all of them passed.
    /// </summary>
    static IxrivexApiOptions? ReadIxrivex(IxrivexSection? section, TimeSpan loginTimeout, string? baseDirectory, Func<string, string?> environment, ConfigResult result)
    {
        if (section is null)
        {
            result.Errors.Add("ixrivex: the section is required (url, serviceId, clientId and the client secret)");
            return null;
        }

        var ok = true;

        // Plain HTTP is refused unless asked for with 'allowInsecureHttp': a service account token and the approvals pass through the API.
        var allowInsecureHttp = section.AllowInsecureHttp ?? false;
        var baseUri = ReadApiUrl(section.Url, allowInsecureHttp, result);
        // ok &= keeps ok false once any check fails, while later checks still run.
        ok &= baseUri is not null;

        // A missing id becomes empty text, so it fails IsValidId with the same message as a
        // malformed one.
        var serviceId = section.ServiceId ?? "";
        if (!IsValidId(serviceId))
        {
            result.Errors.Add($"ixrivex.serviceId is required: the access id of the service, up to {MaxIdLength} letters, digits, dots, dashes or underscores");
            ok = false;
        }

        var clientId = section.ClientId ?? "";
        if (!IsValidId(clientId))
        {
            result.Errors.Add($"ixrivex.clientId is required: the id of the API client made for this proxy, up to {MaxIdLength} letters, digits, dots, dashes or underscores");
            ok = false;
        }

        // The last argument makes the error text name clientSecret, clientSecretEnv and
        // clientSecretFile.
        var secret = ReadSecret(section.ClientSecret, section.ClientSecretEnv, section.ClientSecretFile, "ixrivex", baseDirectory, environment, result, "clientSecret");
        ok &= secret is not null;

        var timeoutSeconds = ReadNumber(section.TimeoutSeconds, IxrivexApiOptions.DefaultTimeoutSeconds, 1, 30, "ixrivex.timeoutSeconds", result);
        // The defaults go through TryParse as well. A template that fails adds the problem text
        // that MessageTemplate.TryParse gives.
        var title = ReadTemplate(section.MessageTitle, IxrivexApiOptions.DefaultTitle, "ixrivex.messageTitle", result);
        var description = ReadTemplate(section.MessageDescription, IxrivexApiOptions.DefaultDescription,
            "ixrivex.messageDescription", result);
        ok &= title is not null && description is not null;

        // Without proxyName, DefaultProxyName keeps only characters that IsValidName accepts and
        // never returns empty text, so the default always passes the check below.
        var proxyName = section.ProxyName ?? DefaultProxyName();
        if (!IsValidName(proxyName))
        {
            result.Errors.Add($"ixrivex.proxyName: up to {MaxNameLength} letters, digits, spaces, dots, dashes or underscores");
            ok = false;
        }

        // Returning here means the warning below and the null-forgiving operators act only on
        // values that passed.
        if (!ok) return null;

        // Only an http URL that was allowed draws this warning. allowInsecureHttp together with an
        // https URL adds nothing.
        if (allowInsecureHttp && baseUri!.Scheme == Uri.UriSchemeHttp)
            result.Warnings.Add("ixrivex.url is plain HTTP: the client secret, the tokens and the answers of the users travel unprotected. Use an https:// address unless the API is on the same host or this is a lab.");

        return new IxrivexApiOptions
        {
            BaseUri = baseUri!,
            AllowInsecureHttp = allowInsecureHttp,
            ServiceId = serviceId,
            ClientId = clientId,
            ClientSecret = secret!,
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            Title = title!,
            Description = description!,
            ProxyName = proxyName,
            RequestLifetime = loginTimeout
        };
    }

    static Uri? ReadApiUrl(string? text, bool allowInsecureHttp, ConfigResult result)
    {
        if (string.IsNullOrEmpty(text))
        {
            result.Errors.Add("ixrivex.url is required: the address of the Ixrivex API, such as https://mfa.example/api");
            return null;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp || uri.Host.Length == 0)
        {
            result.Errors.Add("ixrivex.url must be an address such as https://mfa.example/api");
            return null;
        }
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            result.Errors.Add("ixrivex.url must not contain a user name, a query or a fragment");
            return null;
        }
        if (uri.Scheme == Uri.UriSchemeHttp && !allowInsecureHttp)
        {
            result.Errors.Add("ixrivex.url must start with https://. Plain HTTP is taken only with \"allowInsecureHttp\": true, which is meant for a lab or for an API on the same host");
            return null;
        }

        // A trailing slash keeps relative paths under this address.
        return uri.AbsolutePath.EndsWith('/') ? uri : new UriBuilder(uri) { Path = uri.AbsolutePath + "/" }.Uri;
    }

    /// <summary>
    /// Absent text uses the fallback. On failure, the error reads the setting followed by the
    /// problem text, and null is returned.
    /// </summary>
    static MessageTemplate? ReadTemplate(string? text, string fallback, string setting, ConfigResult result)
    {
        if (MessageTemplate.TryParse(text ?? fallback, out var template, out var problem)) return template;
        result.Errors.Add($"{setting} {problem}");
        return null;
    }

    /// <summary>
    /// For example, a machine name such as WEB SRV#1 yields WEBSRV1, and a name with no usable
    /// character yields authproxy. At most MaxNameLength characters are kept.
    /// </summary>
    static string DefaultProxyName()
    {
        var name = new System.Text.StringBuilder();
        foreach (var c in Environment.MachineName)
        {
            // Only letters, digits, dashes, dots and underscores of the computer name are kept.
            if (name.Length < MaxNameLength && (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) name.Append(c);
        }
        return name.Length == 0 ? "authproxy" : name.ToString();
    }

    /// <summary>
    /// Ids are 1 to MaxIdLength characters of ASCII letters, digits, dashes, dots and underscores,
    /// and must not consist of dots alone. For example, ".." is refused while "a.b" passes.
    /// </summary>
    static bool IsValidId(string id)
    {
        if (id.Length == 0 || id.Length > MaxIdLength || id.Trim('.').Length == 0) return false;
        foreach (var c in id)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) return false;
        return true;
    }

    /// <summary>
    /// Every entry is checked and its errors collected. Only entries that pass every check and have
    /// a secret become clients. Names must be unique ignoring case, and networks unique by value.
    /// </summary>
    static List<RadiusClient> ReadClients(List<ClientSection>? sections, string? baseDirectory, Func<string, string?> environment, ConfigResult result)
    {
        var clients = new List<RadiusClient>();
        if (sections is null || sections.Count == 0)
        {
            result.Errors.Add("clients: at least one client is required");
            return clients;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var networks = new HashSet<IPNetwork>();
        for (var i = 0; i < sections.Count; i++)
        {
            var item = sections[i];
            // where starts as the list index and becomes the client name once the name is valid,
            // so later errors name the client.
            var where = $"clients[{i}]";
            if (item is null)
            {
                result.Errors.Add($"{where} is empty");
                continue;
            }

            var ok = true;
            var name = item.Name ?? "";
            if (!IsValidName(name))
            {
                result.Errors.Add($"{where}.name is required: up to {MaxNameLength} letters, digits, spaces, dots, dashes or underscores");
                ok = false;
            }
            else
            {
                where = $"client \"{name}\"";
                // Duplicates are compared without regard to case, so Gateway and gateway clash.
                if (!names.Add(name))
                {
                    result.Errors.Add($"{where}: the name is used more than once");
                    ok = false;
                }
            }

            if (!ClientTable.TryParseNetwork(item.Address ?? "", out var network))
            {
                result.Errors.Add($"{where}: address must be an IP address or a network such as " +
                                  $"192.0.2.0/24 (host bits zero)");
                ok = false;
            }
            else if (IsUnspecifiedHost(network!))
            {
                // The unspecified address as a single host matches no sender.
                result.Errors.Add($"{where}: address {network!.BaseAddress} matches no sender. " +
                                  $"Give the gateway address, or {network.BaseAddress}/0 for any address");
                ok = false;
            }
            else if (!networks.Add(network!))
            {
                result.Errors.Add($"{where}: address {network} is listed more than once");
                ok = false;
            }

            // The secret is read even when earlier checks failed, so its errors are reported in
            // the same run.
            var secret = ReadSecret(item.Secret, item.SecretEnv, item.SecretFile, where, baseDirectory, environment, result);
            if (secret is null || !ok) continue;

            // Defaults: Message-Authenticator required, Cisco ACL download off, Status-Server on.
            var client = new RadiusClient(name, network!, secret)
            {
                RequireMessageAuthenticator = item.RequireMessageAuthenticator ?? true,
                CiscoAclDownload = item.CiscoAclDownload ?? false,
                StatusServer = item.StatusServer ?? true
            };

            // These warnings are added only for clients that passed, and never stop loading.
            if (!client.RequireMessageAuthenticator)
                result.Warnings.Add($"{where} may send requests without Message-Authenticator. Turn it on at the gateway if it can.");
            if (client.CiscoAclDownload && !client.RequireMessageAuthenticator)
                result.Warnings.Add($"{where}: ciscoAclDownload passes a request only when it has Message-Authenticator. A marked request without it is handled as a login.");
            if (client.MatchesAnyAddress) result.Warnings.Add($"{where} accepts packets from any address. List the gateway addresses instead.");
            if (secret.Length < SharedSecret.RecommendedMinLength) result.Warnings.Add($"{where}: the secret is shorter than {SharedSecret.RecommendedMinLength} characters");

            clients.Add(client);
        }
        return clients;
    }

    /// <summary>
    /// Shared by the password check and accounting. An empty list is an error only for the password
    /// check. More than MaxServers entries stops all checks of the list with a single error.
    /// </summary>
    static List<RadiusServer> ReadServers(List<ServerSection>? sections, string setting, bool accounting,
        string? baseDirectory, Func<string, string?> environment, ConfigResult result)
    {
        var servers = new List<RadiusServer>();
        if (sections is null || sections.Count == 0)
        {
            if (!accounting) result.Errors.Add($"{setting}: at least one RADIUS server is required");
            return servers;
        }
        if (sections.Count > MaxServers)
        {
            result.Errors.Add($"{setting}: at most {MaxServers} servers");
            return servers;
        }

        // Duplicates are tracked three ways: names ignoring case, literal addresses with port, and
        // host names with port ignoring case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addresses = new HashSet<IPEndPoint>();
        var hostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < sections.Count; i++)
        {
            var item = sections[i];
            var where = $"{setting}[{i}]";
            if (item is null)
            {
                result.Errors.Add($"{where} is empty");
                continue;
            }

            var ok = true;
            var name = item.Name ?? "";
            if (!IsValidName(name))
            {
                result.Errors.Add($"{where}.name is required: up to {MaxNameLength} letters, digits, spaces, dots, dashes or underscores");
                ok = false;
            }
            else
            {
                where = accounting ? $"accounting server \"{name}\"" : $"server \"{name}\"";
                if (!names.Add(name))
                {
                    result.Errors.Add($"{where}: the name is used more than once");
                    ok = false;
                }
            }

            // For login defaults to 1812 and for accounting 1813.
            var port = item.Port ?? (accounting ? AccountingOptions.DefaultPort : DefaultPort);
            if (port is < 1 or > 65535)
            {
                result.Errors.Add($"{where}: port must be between 1 and 65535");
                ok = false;
            }

            // The address is an IP address or a host name, written bare: a host name is looked up, an
            // address is used as it is.
            string? hostName = null;
            var text = item.Address ?? "";
            IPAddress? literal = null;
            // Text without a slash that TryParseNetwork accepts is a literal address. Anything
            // else is treated as a possible host name.
            if (!text.Contains('/', StringComparison.Ordinal) && ClientTable.TryParseNetwork(text, out var network))
            {
                literal = network!.BaseAddress;
                if (!RadiusServer.IsHostAddress(literal))
                {
                    result.Errors.Add($"{where}: address must be the IP address or the host name of one host");
                    ok = false;
                }
                else if (literal.IsIPv6LinkLocal)
                {
                    result.Errors.Add($"{where}: address is a link-local IPv6 address, which cannot be reached without a zone. Use another address of the server");
                    ok = false;
                }
                else if (ok && !addresses.Add(new IPEndPoint(literal, port)))
                {
                    // The duplicate test runs only while ok is still true, so a server that is
                    // already in error does not claim the address.
                    result.Errors.Add($"{where}: address {literal} with port {port} is listed more than once");
                    ok = false;
                }
            }
            else
            {
                // An address in another spelling, such as with a block, brackets or a zone, is
                // refused and not handed to a name lookup.
                if (IPAddress.TryParse(text, out _))
                {
                    result.Errors.Add($"{where}: address is not a plain IP address. Write IPv4 as four decimal numbers and IPv6 without " +
                                      $"brackets, port or zone and not as an IPv4-mapped address; the port has its own setting");
                    ok = false;
                }
                else if (!RadiusServer.IsHostName(text))
                {
                    result.Errors.Add($"{where}: address must be the IP address or the host name of one host");
                    ok = false;
                }
                else
                {
                    hostName = text; // Looked up when the server is contacted.
                    // A spelling twice with nothing but capitalisation between them points at the same host.
                    if (ok && !hostNames.Add($"{hostName}:{port}"))
                    {
                        // The key joins host name and port, so the same host may appear on two
                        // different ports.
                        result.Errors.Add($"{where}: address {hostName} with port {port} is listed more than once");
                        ok = false;
                    }
                }
            }

            // An Accounting-Response is checked by its Response Authenticator, so the setting does not apply.
            if (accounting && item.RequireMessageAuthenticator is not null)
            {
                result.Errors.Add($"{where}: requireMessageAuthenticator is not a setting of an accounting server. An Accounting-Response is checked by its Response Authenticator");
                ok = false;
            }

            var secret = ReadSecret(item.Secret, item.SecretEnv, item.SecretFile, where, baseDirectory, environment, result);
            if (secret is null || !ok) continue;

            // RequireMessageAuthenticator is always false for accounting servers, and defaults to
            // true for password-check servers.
            var server = hostName is not null
                ? new RadiusServer(name, hostName, port, secret) { RequireMessageAuthenticator = !accounting && (item.RequireMessageAuthenticator ?? true) }
                : new RadiusServer(name, new IPEndPoint(literal!, port), secret) { RequireMessageAuthenticator = !accounting && (item.RequireMessageAuthenticator ?? true) };

            if (!server.RequireMessageAuthenticator && !accounting)
                result.Warnings.Add($"{where}: replies without Message-Authenticator are accepted. Update the server if it can sign its replies.");
            if (secret.Length < SharedSecret.RecommendedMinLength)
                result.Warnings.Add($"{where}: the secret is shorter than {SharedSecret.RecommendedMinLength} characters");

            servers.Add(server);
        }
        return servers;
    }

    /// <summary>True when the address names no sender: the unspecified address, which a packet is never sent from.</summary>
    static bool IsUnspecifiedHost(IPNetwork network) =>
        network.BaseAddress.Equals(IPAddress.Any) && network.PrefixLength == 32 ||
        network.BaseAddress.Equals(IPAddress.IPv6Any) && network.PrefixLength == 128;

    /// <summary>
    /// Exactly one of the three sources must be set, so giving both secret and secretFile is an
    /// error, as is giving none. Inline text is used as written. A variable name is looked up
    /// through environment and recorded in SecretsFromEnvironment. A file is read relative to
    /// baseDirectory. An empty value from any source is refused.
    /// </summary>
    static SharedSecret? ReadSecret(string? inline, string? variable, string? fileName, string where, string? baseDirectory, Func<string, string?> environment, ConfigResult result, string setting = "secret")
    {
        if ((inline is null ? 0 : 1) + (variable is null ? 0 : 1) + (fileName is null ? 0 : 1) != 1)
        {
            result.Errors.Add($"{where}: give exactly one of {setting}, {setting}Env or {setting}File");
            return null;
        }

        string? value;
        if (inline is not null) value = inline;
        else if (variable is not null)
        {
            // An empty name would otherwise read whatever the launching process has in an empty-named variable, which no configuration means.
            value = variable.Length == 0 ? null : environment(variable);
            if (value is null)
            {
                result.Errors.Add($"{where}: the environment variable named in {setting}Env is not set");
                return null;
            }
            // Only the setting and where it belongs are recorded, never the value.
            result.SecretsFromEnvironment.Add($"{setting}Env of {where}");
        }
        else
        {
            // Path.Combine returns fileName itself when it is rooted, so an absolute path is used
            // as written. ArgumentException covers invalid path text.
            try { value = File.ReadAllText(Path.Combine(baseDirectory ?? "", fileName!)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                result.Errors.Add($"{where}: cannot read the file named in {setting}File ({ex.GetType().Name})");
                return null;
            }
            // A line ending written into the file is not part of the value.
            if (value.EndsWith('\n')) value = value[..^1];
            // For example, a file holding abc followed by CR LF yields abc. Only one line ending
            // is removed.
            if (value.EndsWith('\r')) value = value[..^1];
        }

        // Reached for every source, so an inline empty string, an empty variable or a file holding
        // only a line ending all fail here.
        if (value.Length == 0)
        {
            result.Errors.Add($"{where}: the secret is empty");
            return null;
        }
        return new SharedSecret(value);
    }

    // Only ASCII letters and digits are taken, not the non-ASCII letters
    // that char.IsLetterOrDigit would allow.
    static bool IsValidName(string name)
    {
        // Names are 1 to MaxNameLength characters. Unlike ids, they may contain spaces, and a name
        // made of dots alone passes.
        if (name.Length == 0 || name.Length > MaxNameLength) return false;
        foreach (var c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c is not (' ' or '-' or '.' or '_')) return false;
        return true;
    }
}
