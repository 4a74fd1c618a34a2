/*
 * Holds a user's session token, identity and UTC expiry.
 */
namespace GalteNo.Domain.Account;

public sealed record AccountSession(
    string Token,
    int UserId,
    string Mobile,
    DateTime ExpiresAtUtc)
{
    public bool IsValidAt(DateTime nowUtc)
    {
        // Strict less-than means the session is already invalid at exactly ExpiresAtUtc.
        return nowUtc < ExpiresAtUtc;
    }

    public override string ToString()
    {
        return $"AccountSession(UserId={UserId}, ExpiresAtUtc={ExpiresAtUtc:O})";
    }
}
