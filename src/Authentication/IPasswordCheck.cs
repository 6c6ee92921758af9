/*
 * Checks the password of one RADIUS request asynchronously and returns the result; the token can
 * cancel it.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixrivex.AuthProxy.Listener;

namespace Ixrivex.AuthProxy.Authentication;

public interface IPasswordCheck
{
    ValueTask<PasswordCheckResult> CheckAsync(RadiusRequest request, CancellationToken cancellationToken);
}
