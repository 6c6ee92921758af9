using Ixrivex.AuthProxy.Servers;

namespace Ixrivex.AuthProxy.Accounting;

/// <summary>
/// The accounting servers, with their own limit on requests in work.
/// </summary>
public sealed class AccountingServerOptions : ServerListOptions
{
    public AccountingServerOptions()
    {
        // Accounting has its own default limit on requests in work, which replaces the one in the
        // base options.
        MaxRequestsInWork = 128;
    }
}
