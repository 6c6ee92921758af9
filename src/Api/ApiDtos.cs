/*
 * Records for the JSON bodies the proxy exchanges. AuthCreate is a request whose fields are all
 * required and mapped to snake_case names. The reply records use nullable, settable properties, so
 * any field missing from a response stays null.
 */
using System.Text.Json.Serialization;

namespace Ixrivex.AuthProxy.Api;

// Request DTOs

public record AuthCreate
{
    [JsonPropertyName("user_id")]
    public required string UserId { get; init; }

    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("description")]
    public required string Description { get; init; }

    /// <summary>
    /// A lifetime in seconds, kept as given; nothing here checks its range.
    /// </summary>
    [JsonPropertyName("ttl_seconds")]
    public required int TtlSeconds { get; init; }

    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }
}

// Response DTOs

public record TokenReply
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }

    /// <summary>
    /// Nullable, so a reply without expires_in gives null instead of zero.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public long? ExpiresIn { get; set; }
}

public record TokenError
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public record AuthReply
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    /// <summary>
    /// Nullable bool, so a missing expired field can be told apart from false.
    /// </summary>
    [JsonPropertyName("expired")]
    public bool? Expired { get; set; }

    [JsonPropertyName("response_type")]
    public string? ResponseType { get; set; }

    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }
}

public record UserReply
{
    [JsonPropertyName("keyname")]
    public string? Keyname { get; set; }
}
