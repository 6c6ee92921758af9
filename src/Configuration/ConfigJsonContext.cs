using System.Text.Json.Serialization;

namespace Ixrivex.AuthProxy.Configuration;

/// <summary>The configuration file's JSON: camelCase names, and a setting it does not know is refused.</summary>
[JsonSerializable(typeof(ConfigFile))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
internal sealed partial class ConfigJsonContext : JsonSerializerContext;
