/*
 * Four results a probe of the management API can end in.
 */
namespace Ixrivex.AuthProxy.Api;

public enum ApiProbe
{
    NoToken,
    ServiceFound,
    ServiceNotFound,
    ServiceNotRead,
}
