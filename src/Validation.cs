/*
 * Runs the --validate checks and prints one line per check to the given writer. A short-lived
 * IxrivexApi client first probes for a token and the configured service. Then each password-check
 * server is asked whether it answers, and the accounting servers too when that section lists them.
 * The result is the AND of all checks: one failure makes it false, but every later check still
 * runs and prints its line.
 */
using Ixrivex.AuthProxy.Api;
using Ixrivex.AuthProxy.Configuration;
using Ixrivex.AuthProxy.Diagnostics;
using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy;

/// <summary>What --validate asks: the Ixrivex API for a token and the service, and each server whether it answers.</summary>
internal static class Validation
{
    /// <summary>Prints a line for each check; true when the service was found and every server answered.</summary>
    public static async Task<bool> RunAsync(ProxyConfig config, string version, TextWriter output, CancellationToken cancellationToken)
    {
        ApiProbe probe;
        // The API client gets fresh counters and a log that writes to TextWriter.Null, so the
        // probe reports only through the line printed below. The client is disposed as soon as the
        // probe returns.
        using (var api = new IxrivexApi(config.Ixrivex, version, new Counters(), new Log(TextWriter.Null, LogLevel.Error),
                   TimeProvider.System))
            probe = await api.ProbeAsync(cancellationToken).ConfigureAwait(false);
        var service = config.Ixrivex.ServiceId;
        output.WriteLine($"Ixrivex API {config.Ixrivex.BaseUri}: " + probe switch
        {
            ApiProbe.NoToken => "no token (check the url, clientId and the client secret)",
            ApiProbe.ServiceFound => $"token got, service {service} found",
            ApiProbe.ServiceNotFound => $"token got, service {service} not found",
            _ => $"token got, service {service} could not be read",
        });

        // Only ServiceFound counts as success here; NoToken, ServiceNotFound and any other probe
        // result make the run false.
        var ok = probe == ApiProbe.ServiceFound;
        ok &= await ProbeAsync("server", config.PasswordCheck, output, cancellationToken).ConfigureAwait(false);
        // Accounting servers are probed only when both the Accounting section and its Servers list
        // are present.
        if (config.Accounting?.Servers is { } accounting)
            ok &= await ProbeAsync("accounting server", accounting, output, cancellationToken).ConfigureAwait(false);
        return ok;
    }

    /// <summary>
    /// Asks every server of the list through StatusProbe and prints a line for each result it
    /// returns. One server may give several lines, one per target it was asked at.
    /// </summary>
    private static async Task<bool> ProbeAsync(string kind, ServerListOptions options, TextWriter output,
        CancellationToken cancellationToken)
    {
        var ok = true;
        foreach (var server in options.Servers)
        {
            foreach (var result in await StatusProbe.AskAsync(server, options, cancellationToken).ConfigureAwait(false))
            {
                // A server passes when it answered, or when it answered without
                // Message-Authenticator and its RequireMessageAuthenticator is off. NotVerified,
                // Refused, NameNotResolved, NotSent and any other answer make the result false.
                ok &= result.Answer == StatusAnswer.Answered
                      || result.Answer == StatusAnswer.AnsweredWithoutMessageAuthenticator && !server.RequireMessageAuthenticator;
                output.WriteLine($"{kind} \"{server.Name}\" {result.Target}: " + result.Answer switch
                {
                    StatusAnswer.Answered => "answered",
                    StatusAnswer.AnsweredWithoutMessageAuthenticator => "answered without Message-Authenticator",
                    StatusAnswer.NotVerified => "answered, but not with this secret",
                    StatusAnswer.Refused => "no answer, the port is closed",
                    StatusAnswer.NameNotResolved => "the name has no address",
                    StatusAnswer.NotSent => "could not be sent",
                    _ => "no answer",
                });
            }
        }
        return ok;
    }
}
