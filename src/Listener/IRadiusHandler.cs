using System.Threading;
using System.Threading.Tasks;

namespace Ixrivex.AuthProxy.Listener;

/// <summary>
/// Each listener hands the requests it recognises to one handler.
/// </summary>
public interface IRadiusHandler
{
    /// <summary>
    /// Takes one recognised request. Dropping it means leaving
    /// <see cref="RadiusRequest.ReplyAsync"/> uncalled; the client retries on its own timer.
    /// </summary>
    ValueTask HandleAsync(RadiusRequest request, CancellationToken cancellationToken);
}
