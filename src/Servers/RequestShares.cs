using Ixrivex.AuthProxy.Clients;

namespace Ixrivex.AuthProxy.Servers;

/// <summary>
/// The places for requests waiting on a server, split among the gateways: each has places of its
/// own, and the rest are shared, of which one gateway may take half.
/// </summary>
internal sealed class RequestShares
{
    private readonly int _own;
    private readonly Dictionary<RadiusClient, int> _inWork = [];
    private readonly Lock _gate = new();
    private int _all;
    private int _sharedInUse;

    public RequestShares(int places, int clients)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(places, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(clients, 1);
        _own = places / (2 * clients);
        Places = places;
        Shared = places - _own * clients;
        PerClient = Math.Max(1, _own + Shared / 2);
    }

    /// <summary>All places.</summary>
    public int Places { get; }

    /// <summary>The places the gateways share.</summary>
    public int Shared { get; }

    /// <summary>The most places one gateway may have.</summary>
    public int PerClient { get; }

    public ShareEntry TryEnter(RadiusClient client)
    {
        using var occupant = _gate.EnterScope();
        if (_all >= Places)
            return ShareEntry.AllFull;
        var count = _inWork.GetValueOrDefault(client);
        if (count >= PerClient)
            return ShareEntry.ClientFull;
        if (count >= _own)
        {
            if (_sharedInUse >= Shared)
                return ShareEntry.SharedFull;
            _sharedInUse++;
        }
        _inWork[client] = count + 1;
        _all++;
        return ShareEntry.Entered;
    }

    /// <summary>Gives back the place the gateway's last entry took.</summary>
    public void Exit(RadiusClient client)
    {
        using var occupant = _gate.EnterScope();
        var count = _inWork[client] - 1;
        if (count >= _own)
            _sharedInUse--;
        if (count == 0)
            _inWork.Remove(client);
        else
            _inWork[client] = count;
        _all--;
    }
}
