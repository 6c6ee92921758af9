/*
 * Holds the proxy's settings as a tree of plain property bags. ConfigFile is the root, with one
 * optional section per concern, and the sections hold further sections or lists of servers and
 * clients. Every value is nullable, so a setting that is left out stays null and can be told apart
 * from an explicit 0, false or empty list. Nothing here fills in defaults or checks ranges.
 */
namespace Ixrivex.AuthProxy.Configuration;

internal sealed class ConfigFile
{
    public ListenSection? Listen { get; set; }

    public LimitsSection? Limits { get; set; }

    public LoginsSection? Logins { get; set; }

    public PasswordCheckSection? PasswordCheck { get; set; }

    public IxrivexSection? Ixrivex { get; set; }

    public AccountingSection? Accounting { get; set; }

    public LogSection? Log { get; set; }

    /// <summary>
    /// Null when no clients are given, which differs from an empty list.
    /// </summary>
    public List<ClientSection>? Clients { get; set; }
}

internal sealed class LogSection
{
    public SyslogSection? Syslog { get; set; }
}

internal sealed class SyslogSection
{
    public string? Address { get; set; }

    public int? Port { get; set; }

    public string? Facility { get; set; }

    public string? HostName { get; set; }
}

internal sealed class AccountingSection
{
    /// <summary>
    /// Accounting has its own Listen, separate from the top-level one, so the two can use different
    /// addresses and ports.
    /// </summary>
    public ListenSection? Listen { get; set; }

    public int? TimeoutSeconds { get; set; }

    public int? Tries { get; set; }

    public List<ServerSection>? Servers { get; set; }
}

internal sealed class IxrivexSection
{
    public string? Url { get; set; }

    public bool? AllowInsecureHttp { get; set; }

    public string? ServiceId { get; set; }

    public string? ClientId { get; set; }

    /// <summary>
    /// ClientSecret, ClientSecretEnv and ClientSecretFile are three ways to give one secret. This
    /// class sets no precedence among them and does not stop all three from being set.
    /// </summary>
    public string? ClientSecret { get; set; }

    public string? ClientSecretEnv { get; set; }

    public string? ClientSecretFile { get; set; }

    public int? TimeoutSeconds { get; set; }

    public string? MessageTitle { get; set; }

    public string? MessageDescription { get; set; }

    public string? ProxyName { get; set; }

}

internal sealed class ListenSection
{
    public string? Address { get; set; }

    public int? Port { get; set; }
}

internal sealed class LimitsSection
{
    public int? PacketsInWork { get; set; }

    public int? PacketsInWorkPerClient { get; set; }
}

internal sealed class LoginsSection
{
    public int? TimeoutSeconds { get; set; }

    public int? ReplyCacheSeconds { get; set; }

    public int? ApprovalReuseSeconds { get; set; }

    public int? PushesPerMinute { get; set; }
}

internal sealed class PasswordCheckSection
{
    public int? TimeoutSeconds { get; set; }

    public int? Tries { get; set; }

    public List<ServerSection>? Servers { get; set; }
}

/// <summary>
/// Shared by PasswordCheckSection and AccountingSection, so a field added here appears in both
/// server lists.
/// </summary>
internal sealed class ServerSection
{
    public string? Name { get; set; }

    public string? Address { get; set; }

    public int? Port { get; set; }

    /// <summary>
    /// The same three ways to give a secret as in the other sections, with nothing here choosing
    /// between them.
    /// </summary>
    public string? Secret { get; set; }

    public string? SecretEnv { get; set; }

    public string? SecretFile { get; set; }

    public bool? RequireMessageAuthenticator { get; set; }
}

internal sealed class ClientSection
{
    public string? Name { get; set; }

    /// <summary>
    /// Unlike ServerSection, a client has an address but no port.
    /// </summary>
    public string? Address { get; set; }

    public string? Secret { get; set; }

    public string? SecretEnv { get; set; }

    public string? SecretFile { get; set; }

    public bool? RequireMessageAuthenticator { get; set; }

    public bool? CiscoAclDownload { get; set; }

    public bool? StatusServer { get; set; }
}
