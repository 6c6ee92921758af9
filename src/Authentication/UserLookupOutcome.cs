/*
 * Whether a user lookup found the user, did not know it, or failed.
 */
namespace Ixrivex.AuthProxy.Authentication;

public enum UserLookupOutcome
{
    Found,
    Unknown,
    Failed,
}
