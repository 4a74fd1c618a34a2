/*
 * Holds a signed-in user's session; it is valid only strictly before ExpiresAtUtc, and ToString
 * omits Token and Mobile.
 */
namespace GalteNo.Domain.Account;

public sealed record AccountSession(
    string Token,
    int UserId,
    string Mobile,
    DateTime ExpiresAtUtc)
{
    public bool IsValidAt(DateTime nowUtc) => nowUtc < ExpiresAtUtc;

    public override string ToString() => $"AccountSession(UserId={UserId}, ExpiresAtUtc={ExpiresAtUtc:O})";
}
