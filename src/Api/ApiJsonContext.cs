using System.Text.Json.Serialization;

namespace Ixrivex.AuthProxy.Api;

[JsonSerializable(typeof(TokenReply))]
[JsonSerializable(typeof(TokenError))]
[JsonSerializable(typeof(UserReply))]
[JsonSerializable(typeof(AuthCreate))]
[JsonSerializable(typeof(AuthReply))]
[JsonSourceGenerationOptions(AllowDuplicateProperties = false)]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
