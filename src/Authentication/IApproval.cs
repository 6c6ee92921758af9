/*
 * Two cancellable steps: finding a user by name for a gateway client, then sending an approval
 * request and awaiting its outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixrivex.AuthProxy.Clients;

namespace Ixrivex.AuthProxy.Authentication;

public interface IApproval
{
    ValueTask<UserLookup> FindUserAsync(RadiusClient client, string userName,
        CancellationToken cancellationToken);

    Task<ApprovalOutcome> RequestAsync(ApprovalRequest request, CancellationToken cancellationToken);
}
