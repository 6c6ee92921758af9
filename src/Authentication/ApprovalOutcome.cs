/*
 * How a request for a user's approval ended: approved, denied, expired or failed.
 */
namespace Ixrivex.AuthProxy.Authentication;

public enum ApprovalOutcome
{
    Approved,
    Denied,
    Expired,
    Failed,
}
