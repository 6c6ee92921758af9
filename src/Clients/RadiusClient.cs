using System.Net;

namespace Ixrivex.AuthProxy.Clients;

/// <summary>
/// A network allowed to send requests, and the secret it sends
/// them with.
/// </summary>
public sealed class RadiusClient
{
    public RadiusClient(string name, IPNetwork network, SharedSecret secret)
    {
        // A client without a name could not be told apart from others in the log.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(secret);

        Name = name;
        Network = network;
        Secret = secret;
    }

    /// <summary>For the log, and for no other purpose.</summary>
    /// <remarks>Not an identifier, and nothing branches on it.</remarks>
    public string Name { get; }

    public IPNetwork Network { get; }

    public SharedSecret Secret { get; }

    /// <summary>
    /// Also answer the Cisco ASA access-list download.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Off unless configured. A marked request is only taken as a
    /// download when it carries a verified Message-Authenticator.
    /// </para>
    /// </remarks>
    public bool CiscoAclDownload { get; init; }

    /// <summary>
    /// Whether requests without Message-Authenticator are turned
    /// away.
    /// </summary>
    public bool RequireMessageAuthenticator { get; init; } = true;

    /// <summary>
    /// Whether Status-Server is enabled for this client.
    /// </summary>
    public bool StatusServer { get; init; } = true;

    /// <summary>Whether the network is the whole address space.</summary>
    public bool MatchesAnyAddress => Network.PrefixLength == 0;

    public override string ToString() => Name;

    /// <summary>Counts a packet into work unless the client already has <paramref name="limit"/> of that kind in work.</summary>
    public bool TryEnter(int limit, bool accounting)
    {
        ref var inFlight = ref accounting ? ref _accountingInFlight : ref _inFlight;
        if (Interlocked.Increment(ref inFlight) <= limit) return true;
        Interlocked.Decrement(ref inFlight);
        return false;
    }

    /// <summary>Counts a packet out of work.</summary>
    public void Exit(bool accounting) => Interlocked.Decrement(ref accounting ? ref _accountingInFlight : ref _inFlight);

    private int _inFlight;

    private int _accountingInFlight;
}
