// A stand-in for the Ixrivex Management Server, for tests and tries on this machine: a plain HTTP
// server that serves the part of its API the proxy calls (token, service, users, approvals). It
// knows one service, one API client and the users it is started with, and each user's phone
// answers as it is told: approve, deny, or never (the approval then expires after ttl_seconds).
// It prints each request it takes.
//
//   dotnet run --project stubs/IxrivexServer -- --url http://127.0.0.1:8480/api/ --service SERVICE
//     --client-id ID --client-secret SECRET --user NAME:KEYNAME:approve|deny|never ...
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrivex.Stubs;

/// <summary>One user of the stand-in: the name the proxy looks up, the key it pushes to, and how the phone answers.</summary>
public sealed record StubUser(string Name, string KeyName, string Answer);

public sealed class IxrivexServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _basePath;
    private readonly string _service;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly Dictionary<string, StubUser> _users;
    private readonly TextWriter _output;
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new();
    private readonly ConcurrentDictionary<string, Approval> _approvals = new();

    public IxrivexServer(string url, string service, string clientId, string clientSecret, IEnumerable<StubUser> users, TextWriter output)
    {
        _listener.Prefixes.Add(url);
        _basePath = new Uri(url).AbsolutePath;
        _service = service;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _users = users.ToDictionary(user => user.Name);
        _output = TextWriter.Synchronized(output);
    }

    public static async Task<int> Main(string[] args)
    {
        string? url = null, service = null, clientId = null, clientSecret = null;
        var users = new List<StubUser>();
        for (var at = 0; at + 1 < args.Length; at += 2)
        {
            var value = args[at + 1];
            switch (args[at])
            {
                case "--url": url = value; break;
                case "--service": service = value; break;
                case "--client-id": clientId = value; break;
                case "--client-secret": clientSecret = value; break;
                case "--user" when value.Split(':') is [var name, var key, var answer] && answer is "approve" or "deny" or "never":
                    users.Add(new StubUser(name, key, answer));
                    break;
                default:
                    Console.Error.WriteLine("Usage: IxrivexServer --url URL --service ID --client-id ID --client-secret SECRET "
                        + "[--user NAME:KEYNAME:approve|deny|never]...");
                    return 64;
            }
        }
        if (url is null || service is null || clientId is null || clientSecret is null)
        {
            Console.Error.WriteLine("--url, --service, --client-id and --client-secret are required");
            return 64;
        }

        using var server = new IxrivexServer(url, service, clientId, clientSecret, users, Console.Out);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
        server.Start();
        Console.Out.WriteLine($"listening on {url}");
        try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
        return 0;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var path = request.Url!.AbsolutePath;
        var (status, reply, note) = path.StartsWith(_basePath, StringComparison.Ordinal)
            ? Route(request.HttpMethod, path[_basePath.Length..].Split('/'), request.Headers["Authorization"], body)
            : (404, null, "");
        _output.WriteLine($"{request.HttpMethod} {path} {status} {note}".TrimEnd());
        context.Response.StatusCode = status;
        if (reply is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
        }
        context.Response.Close();
    }

    private (int Status, JsonObject? Reply, string Note) Route(string method, string[] path, string? authorization, string body)
    {
        if (method == "POST" && path is ["oauth2", "token"])
            return Token(authorization, body);
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            || !_tokens.TryGetValue(authorization[7..], out var until) || until < DateTime.UtcNow)
            return (401, new JsonObject { ["error"] = "invalid_token" }, "");
        if (path is not ["services", var service, ..] || service != _service)
            return (404, null, "");

        switch (method, path[2..])
        {
            case ("GET", []):
                return (200, new JsonObject { ["id"] = _service }, "");
            case ("GET", ["users", var name]):
                return _users.TryGetValue(Uri.UnescapeDataString(name), out var user)
                    ? (200, new JsonObject { ["keyname"] = user.KeyName }, "")
                    : (404, null, "");
            case ("POST", ["auths"]):
                return Create(body);
            case ("GET", ["auths", var uuid]):
                return _approvals.TryGetValue(uuid, out var approval) ? (200, approval.Reply(), "") : (404, null, "");
            case ("DELETE", ["auths", var uuid]):
                return _approvals.TryRemove(uuid, out _) ? (204, null, "withdrawn") : (404, null, "");
        }
        return (404, null, "");
    }

    private (int, JsonObject?, string) Token(string? authorization, string body)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
        if (authorization != expected)
            return (401, new JsonObject { ["error"] = "invalid_client" }, "");
        var form = body.Split('&').Select(pair => pair.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        if (form.GetValueOrDefault("grant_type") != "client_credentials")
            return (400, new JsonObject { ["error"] = "unsupported_grant_type" }, "");
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = DateTime.UtcNow.AddHours(1);
        return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 }, "");
    }

    private (int, JsonObject?, string) Create(string body)
    {
        JsonNode? create;
        try { create = JsonNode.Parse(body); }
        catch (JsonException) { return (400, null, "not JSON"); }
        var key = (string?)create?["user_id"];
        var user = _users.Values.FirstOrDefault(candidate => candidate.KeyName == key);
        if (user is null)
            return (404, null, "");
        var approval = new Approval(Guid.NewGuid().ToString(), user,
            DateTime.UtcNow.AddSeconds((int?)create!["ttl_seconds"] ?? 0));
        _approvals[approval.Uuid] = approval;
        return (201, approval.Reply(),
            $"push to {key}: action \"{create["action"]}\" description \"{create["description"]}\" fingerprint {create["fingerprint"]}");
    }

    /// <summary>One push: the phone answers at once as its user is set, or never, and then it expires.</summary>
    private sealed record Approval(string Uuid, StubUser User, DateTime Expires)
    {
        public JsonObject Reply()
        {
            var answer = User.Answer == "never" ? null : User.Answer;
            return new JsonObject
            {
                ["uuid"] = Uuid,
                ["user_id"] = User.KeyName,
                ["response_type"] = answer,
                ["expired"] = answer is null && DateTime.UtcNow >= Expires,
            };
        }
    }
}
