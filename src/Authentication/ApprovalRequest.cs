using Ixrivex.AuthProxy.Clients;
using Ixrivex.AuthProxy.Listener;

namespace Ixrivex.AuthProxy.Authentication;

/// <summary>
/// What an approval is opened for: one login, and the request
/// that started it.
/// </summary>
public sealed class ApprovalRequest
{
    /// <summary>
    /// Internal, so only this assembly opens approvals.
    /// </summary>
    internal ApprovalRequest(
        long loginId,
        RadiusClient client,
        string userName,
        string userKey,
        RadiusRequest firstRequest)
    {
        LoginId = loginId;
        Client = client;
        UserName = userName;
        UserKey = userKey;
        // The request that started the login; later repeats of the same login are not stored here.
        FirstRequest = firstRequest;
    }

    /// <summary>
    /// Opaque token for this login.
    /// </summary>
    public long LoginId { get; }

    public RadiusClient Client { get; }

    /// <summary>The name the user gave.</summary>
    public string UserName { get; }

    /// <summary>
    /// What the directory keyed the user off.
    /// </summary>
    public string UserKey { get; }

    public RadiusRequest FirstRequest { get; }
}
