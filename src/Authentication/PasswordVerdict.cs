/*
 * Verdicts a password check can reach, including challenge, no answer and refusal.
 */
namespace Ixrivex.AuthProxy.Authentication;

public enum PasswordVerdict
{
    Accept,
    Reject,
    Challenge,
    NoAnswer,
    Refused,
}
