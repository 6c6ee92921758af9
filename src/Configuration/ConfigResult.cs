namespace Ixrivex.AuthProxy.Configuration;

/// <summary>
/// What the loader found about the configuration.
/// </summary>
public sealed class ConfigResult
{
    /// <summary>Unset when anything is in <see cref="Errors"/>.</summary>
    public ProxyConfig? Config { get; internal set; }

    /// <summary>Anything set wrongly.</summary>
    /// <remarks>When this is not empty, there is no runnable configuration.</remarks>
    public List<string> Errors { get; } = [];

    /// <summary>
    /// Worth attention but not fatal.
    /// </summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Setting names taken from the environment.
    /// </summary>
    /// <remarks>
    /// The value itself is never here.
    /// </remarks>
    public List<string> SecretsFromEnvironment { get; } = [];
}
