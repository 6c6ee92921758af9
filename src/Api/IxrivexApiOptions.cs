using System;
using Ixrivex.AuthProxy.Clients;

namespace Ixrivex.AuthProxy.Api;

/// <summary>
/// Everything <see cref="IxrivexApi"/> needs in one place: the address of the
/// Ixrivex Management Server, the service the proxy asks about and the client it
/// authenticates as there.
/// </summary>
public sealed class IxrivexApiOptions
{
    /// <summary>How long, by default, the user is given to answer, in seconds.</summary>
    public const int DefaultTimeoutSeconds = 5;

    /// <summary>The title the proxy asks with when the scheme is not told one.</summary>
    public const string DefaultTitle = "VPN authentication";

    /// <summary>The text the proxy asks with when the scheme is not told one.</summary>
    public const string DefaultDescription =
        "Do you want to allow VPN access for user {user}? Gateway: {gateway}. From: {address}.";

    /// <summary>The scopes the proxy asks for when it fetches its token.</summary>
    public const string Scopes = "urn:ixrivex:auth urn:ixrivex:user";

    /// <summary>Where the Ixrivex Management Server is.</summary>
    public required Uri BaseUri { get; init; }

    /// <summary>
    /// Whether the server may be spoken to over plain HTTP. Off by default.
    /// </summary>
    public bool AllowInsecureHttp { get; init; }

    /// <summary>
    /// The ID of the service the proxy asks about.
    /// </summary>
    public required string ServiceId { get; init; }

    /// <summary>The ID of the OAuth2 client the proxy authenticates as to that server.</summary>
    public required string ClientId { get; init; }

    /// <summary>The proxy's copy of that client's secret.</summary>
    public required SharedSecret ClientSecret { get; init; }

    /// <summary>
    /// How long to wait for the user's answer.
    /// Defaults to <see cref="DefaultTimeoutSeconds"/>.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

    /// <summary>
    /// The title put to the user. May name <c>{user}</c> and the request's attributes.
    /// </summary>
    public MessageTemplate Title { get; init; } = MessageTemplate.Of(DefaultTitle);

    /// <summary>
    /// The body put to the user. May name <c>{user}</c>, <c>{gateway}</c> and
    /// <c>{address}</c> and the request's attributes.
    /// </summary>
    public MessageTemplate Description { get; init; } = MessageTemplate.Of(DefaultDescription);

    /// <summary>
    /// The name the proxy is known by at the management server.
    /// </summary>
    public string ProxyName { get; init; } = "authproxy";

    /// <summary>
    /// How long the whole operation may last - the request, every poll, and
    /// withdrawing it.
    /// </summary>
    public TimeSpan RequestLifetime { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How often the answer is polled for.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How many polls may fail before the lookup is given up as a failure.</summary>
    public int PollFailuresAllowed { get; init; } = 3;

    /// <summary>How long withdrawing an approval that is no longer waited for is given.</summary>
    public TimeSpan WithdrawTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How much earlier than its expiry the proxy's token is treated as expired.
    /// </summary>
    public TimeSpan TokenMargin { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The largest reply from the management server that is read.</summary>
    public int MaxReplyBytes { get; init; } = 1024 * 1024;
}
