namespace Ixrivex.AuthProxy.Servers;

/// <summary>The servers an exchange asks, and how it asks them.</summary>
public class ServerListOptions
{
    public IReadOnlyList<RadiusServer> Servers { get; init; } = [];

    /// <summary>How long one try waits for the reply.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>How often one server is sent the request.</summary>
    public int Tries { get; init; } = 2;

    /// <summary>How many requests may wait for a server at once, over all gateways.</summary>
    public int MaxRequestsInWork { get; init; } = 256;

    /// <summary>How long a server that did not answer is asked last.</summary>
    public TimeSpan NotAnsweringTime { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How often a host name is looked up again.</summary>
    public TimeSpan LookupEvery { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How soon a host name is looked up again after its server did not answer.</summary>
    public TimeSpan LookupAgainAfterFailure { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a lookup of a status probe may take.</summary>
    public TimeSpan LookupTimeout { get; init; } = TimeSpan.FromSeconds(5);
}

/// <summary>The servers that check the passwords.</summary>
public sealed class PasswordCheckOptions : ServerListOptions;
