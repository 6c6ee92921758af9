/*
 * Talks to the management server over one HttpClient. It gets a client-credentials bearer token,
 * checks that the service exists, looks up users, creates a push approval and polls it until the
 * user answers, and deletes an approval still open when waiting ends. Every authenticated call
 * goes through AskAsync, which takes the cached token from TokenAsync and sends through CallAsync.
 * CallAsync counts each call and turns transport failures into null after logging them. Unexpected
 * statuses are counted and logged through Failure. Callers therefore treat a null reply as already
 * reported.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Ixrivex.AuthProxy.Authentication;
using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Radius;

namespace Ixrivex.AuthProxy.Api;

/// <summary>
/// The Ixrivex Management Server: who a user is, and the user's approval of a login on the phone.
/// Every path is relative to the base address; every call but the token's carries the token.
/// </summary>
public sealed class IxrivexApi : IApproval, IDisposable
{
    private readonly IxrivexApiOptions _options;
    private readonly Counters _counters;
    private readonly Log _log;
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    /// <summary>
    /// Lets one caller at a time read or renew the token, so concurrent calls that find it expired
    /// fetch only one new token.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Escaped once here and used as the prefix of every service path below.
    /// </summary>
    private readonly string _servicePath;
    /// <summary>
    /// Written only while _tokenGate is held; _tokenUntil is a TimeProvider timestamp after which
    /// the token is fetched again.
    /// </summary>
    private string? _token;
    private long _tokenUntil;

    public IxrivexApi(IxrivexApiOptions options, string version, Counters counters, Log log, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);

        _options = options;
        _counters = counters;
        _log = log;
        _time = time;
        // EscapeDataString keeps the service id one path segment, so an id of "a/b" becomes
        // "a%2Fb".
        _servicePath = "services/" + Uri.EscapeDataString(options.ServiceId);
        // A larger reply fails the call as it is read.
        _http = new HttpClient { BaseAddress = options.BaseUri, MaxResponseContentBufferSize = options.MaxReplyBytes };
        // TryAddWithoutValidation means a version or proxy name the header parser would refuse
        // does not throw here.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"ixrivex-authproxy/{version} ({options.ProxyName})");
    }

    /// <summary>Gets a token and reads the service once, and logs what came of it.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        // Only a cancellation of the caller's own token is swallowed; any other exception leaves
        // the method.
        try
        {
            var probe = await ProbeAsync(cancellationToken).ConfigureAwait(false);
            var fields = new[] { LogField.Of("service", _options.ServiceId), LogField.Of("result", Describe(probe)) };
            // Every result other than ServiceFound is logged as a warning.
            if (probe == ApiProbe.ServiceFound)
                _log.Info("ixrivex_api_checked", fields);
            else
                _log.Warn("ixrivex_api_checked", fields);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // stopped before the check was done
        }
    }

    /// <summary>Whether a token is given, and whether the service is known.</summary>
    public async Task<ApiProbe> ProbeAsync(CancellationToken cancellationToken)
    {
        // A missing token has already been counted and logged by TokenAsync.
        if (await TokenAsync(cancellationToken).ConfigureAwait(false) is null)
            return ApiProbe.NoToken;
        // AskAsync asks TokenAsync again and normally finds the token just cached.
        var reply = await AskAsync(HttpMethod.Get, _servicePath, null, cancellationToken).ConfigureAwait(false);
        // A null reply falls through to ServiceNotRead without a second log line, because
        // CallAsync already logged it.
        switch (reply?.Status)
        {
            case HttpStatusCode.OK:
                return ApiProbe.ServiceFound;
            case HttpStatusCode.NotFound:
                return ApiProbe.ServiceNotFound;
            // Any status other than 200 or 404 is counted and logged as a failure.
            case { } status:
                Failure("service", status);
                break;
        }
        return ApiProbe.ServiceNotRead;
    }

    /// <summary>The text of a probe's result, for the log.</summary>
    public static string Describe(ApiProbe probe) => probe switch
    {
        ApiProbe.NoToken => "no_token",
        ApiProbe.ServiceFound => "service_found",
        ApiProbe.ServiceNotFound => "service_not_found",
        _ => "service_not_read",
    };

    public async ValueTask<UserLookup> FindUserAsync(RadiusClient client, string userName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(userName);
        var reply = await AskAsync(HttpMethod.Get, $"{_servicePath}/users/{Uri.EscapeDataString(userName)}", null,
            cancellationToken).ConfigureAwait(false);
        // A null reply means there was no token or no reply.
        if (reply is not { } answered)
            return UserLookup.Failed;
        if (answered.Status == HttpStatusCode.NotFound)
            return UserLookup.Unknown;
        // A 200 whose body cannot be read, or has no or an empty key, falls through and is logged
        // as a failure with status 200.
        if (answered.Status == HttpStatusCode.OK && Read(answered.Body, ApiJsonContext.Default.UserReply)?.Keyname is { Length: > 0 } key)
            return UserLookup.Found(key);
        Failure("user", answered.Status);
        return UserLookup.Failed;
    }

    /// <summary>
    /// Sends the push and polls for the user's answer within the request's lifetime. An approval
    /// left without an answer, because the polls failed, the lifetime ran out or the caller gave
    /// up, is withdrawn.
    /// </summary>
    public async Task<ApprovalOutcome> RequestAsync(ApprovalRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The Calling-Station-Id is decoded as UTF-8 for the title and description. It is the
        // empty string when the attribute is absent.
        var address = request.FirstRequest.Packet.TryGetAttribute(RadiusAttributeType.CallingStationId, out var station)
            ? Encoding.UTF8.GetString(station.Value.Span)
            : "";
        var create = new AuthCreate
        {
            UserId = request.UserKey,
            Action = _options.Title.Format(request.UserName, request.Client.Name, address),
            Description = _options.Description.Format(request.UserName, request.Client.Name, address),
            TtlSeconds = (int)_options.Timeout.TotalSeconds,
            Fingerprint = request.LoginId.ToString("x16", CultureInfo.InvariantCulture),
        };

        // The lifetime runs on the injected TimeProvider. The linked token ends the wait when
        // either the caller or the lifetime cancels.
        using var lifetime = new CancellationTokenSource(_options.RequestLifetime, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        // Holds the uuid of an approval that was created and not yet answered; the finally block
        // withdraws whatever is left here.
        string? open = null;
        try
        {
            var created = await AskAsync(HttpMethod.Post, _servicePath + "/auths",
                JsonContent.Create(create, ApiJsonContext.Default.AuthCreate), linked.Token).ConfigureAwait(false);
            if (created is not { } reply)
                return ApprovalOutcome.Failed;
            // Anything but 201 with a non-empty uuid is a failure. Nothing is withdrawn, since
            // open is still null.
            if (reply.Status != HttpStatusCode.Created || Read(reply.Body, ApiJsonContext.Default.AuthReply)?.Uuid is not { Length: > 0 } uuid)
            {
                Failure("auth", reply.Status);
                return ApprovalOutcome.Failed;
            }

            open = uuid;
            var path = $"{_servicePath}/auths/{Uri.EscapeDataString(uuid)}";
            var failures = 0;
            while (true)
            {
                // The delay comes before every poll, so the first poll is sent one interval after
                // the approval was created.
                await Task.Delay(_options.PollInterval, _time, linked.Token).ConfigureAwait(false);
                var polled = await AskAsync(HttpMethod.Get, path, null, linked.Token).ConfigureAwait(false);
                if (polled is { Status: HttpStatusCode.OK } ok && Read(ok.Body, ApiJsonContext.Default.AuthReply) is { } answer)
                {
                    // "approve" and "deny" end the wait. Any other response type ends it only when
                    // expired is true; otherwise the approval is still pending and is polled
                    // again.
                    var outcome = answer.ResponseType switch
                    {
                        "approve" => ApprovalOutcome.Approved,
                        "deny" => ApprovalOutcome.Denied,
                        _ => answer.Expired == true ? ApprovalOutcome.Expired : (ApprovalOutcome?)null,
                    };
                    if (outcome is { } ended)
                    {
                        open = null;
                        return ended;
                    }
                    // A pending answer does not reset failures, so the limit counts every failed
                    // poll of this approval.
                    continue;
                }
                // A null reply was logged in CallAsync; only a reply that has a status is logged
                // here.
                if (polled is { } failed)
                    Failure("auth_poll", failed.Status);
                // With PollFailuresAllowed at 2, the third failed poll returns Failed. open is
                // still set, so the approval is withdrawn.
                if (++failures > _options.PollFailuresAllowed)
                    return ApprovalOutcome.Failed;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the lifetime running out becomes Expired. A cancellation by the caller
            // propagates, and the finally block still withdraws.
            return ApprovalOutcome.Expired;
        }
        finally
        {
            // WithdrawAsync uses its own timeout because the linked token may already be cancelled
            // here.
            if (open is not null)
                await WithdrawAsync(open).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _tokenGate.Dispose();
    }

    /// <summary>Deletes an approval no longer waited for, within the withdraw timeout.</summary>
    private async Task WithdrawAsync(string uuid)
    {
        // This timeout is independent of any caller's token, so a withdrawal is still tried after
        // the caller has given up.
        using var timeout = new CancellationTokenSource(_options.WithdrawTimeout, _time);
        try
        {
            var reply = await AskAsync(HttpMethod.Delete, $"{_servicePath}/auths/{Uri.EscapeDataString(uuid)}", null,
                timeout.Token).ConfigureAwait(false);
            // Any 2xx status counts as withdrawn.
            if (reply is { } answered && (int)answered.Status is >= 200 and < 300)
            {
                _counters.Add(Counter.ApprovalsWithdrawn);
                return;
            }
            if (reply is { } refused)
                Failure("auth_withdraw", refused.Status);
        }
        catch (OperationCanceledException)
        {
            // out of time
        }
        // Every path except a 2xx reply ends here: no reply, a refusal, or running out of time.
        _counters.Add(Counter.ApprovalsNotWithdrawn);
    }

    /// <summary>The token, kept until the margin before it expires; null when none is given.</summary>
    private async Task<string?> TokenAsync(CancellationToken cancellationToken)
    {
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await _tokenGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_token is not null && _time.GetTimestamp() < _tokenUntil)
                return _token;

            // A form-encoded client-credentials grant carrying the proxy's scopes.
            var message = new HttpRequestMessage(HttpMethod.Post, "oauth2/token")
            {
                Content = new FormUrlEncodedContent([
                    new("grant_type", "client_credentials"), new("scope", IxrivexApiOptions.Scopes)]),
            };
            // The Basic credential is the UTF-8 of "ClientId:" followed by the secret's octets,
            // base64-encoded. The secret is never turned into a string.
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String([.. Encoding.UTF8.GetBytes(_options.ClientId + ":"), .. _options.ClientSecret.Octets]));
            if (await CallAsync(message, cancellationToken).ConfigureAwait(false) is not { } reply)
                return null;

            // Only a 200 carrying a non-empty access token of type Bearer, in any letter case, is
            // taken.
            if (reply.Status == HttpStatusCode.OK && Read(reply.Body, ApiJsonContext.Default.TokenReply) is { AccessToken.Length: > 0 } token
                && string.Equals(token.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase))
            {
                _token = token.AccessToken;
                // With ExpiresIn 3600 and a 60 s margin, the token is kept for 3540 s. A missing
                // ExpiresIn gives a negative lifetime, so the token is used for this call and
                // fetched again on the next one.
                var lifetime = TimeSpan.FromSeconds(token.ExpiresIn ?? 0) - _options.TokenMargin;
                // Converts seconds to timestamp ticks: 3540 s at a frequency of 1,000,000 adds
                // 3,540,000,000.
                _tokenUntil = _time.GetTimestamp() + (long)(lifetime.TotalSeconds * _time.TimestampFrequency);
                return _token;
            }
            // The OAuth error code is read only from a 400 or 401 body.
            var error = reply.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                ? Read(reply.Body, ApiJsonContext.Default.TokenError)?.Error
                : null;
            Failure("token", reply.Status, error);
            return null;
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    /// <summary>A call with the token; null when there is no token or no reply.</summary>
    private async Task<(HttpStatusCode Status, byte[] Body)?> AskAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken cancellationToken)
    {
        // Without a token the request is never sent.
        if (await TokenAsync(cancellationToken).ConfigureAwait(false) is not { } token)
            return null;
        // The relative path is resolved against the client's BaseAddress.
        var message = new HttpRequestMessage(method, path) { Content = content };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await CallAsync(message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One call, counted; null when no reply came, or one over the size allowed.</summary>
    private async Task<(HttpStatusCode Status, byte[] Body)?> CallAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        // Each attempt is counted before sending, including attempts that fail.
        _counters.Add(Counter.ApiRequests);
        try
        {
            // Disposing the message also disposes its content. The response is disposed after its
            // body has been read in full.
            using (message)
            using (var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false))
                return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _counters.Add(Counter.ApiFailures);
            _log.Warn("ixrivex_api_failed", LogField.Of("call", message.RequestUri?.ToString() ?? ""),
                LogField.Of("error", ex.InnerException?.Message ?? ex.Message));
            return null;
        }
    }

    private void Failure(string call, HttpStatusCode status, string? error = null)
    {
        _counters.Add(Counter.ApiFailures);
        _log.Warn("ixrivex_api_failed", LogField.Of("call", call), LogField.Of("status", (int)status),
            LogField.Of("error", error ?? "unexpected reply"));
    }

    /// <summary>
    /// A malformed body reads as null, the same as a JSON null.
    /// </summary>
    private static T? Read<T>(byte[] body, JsonTypeInfo<T> type) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize(body, type);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
