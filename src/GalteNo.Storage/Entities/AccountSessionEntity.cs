/*
 * Stores a saved account session: the user id, mobile number, protected token, and its UTC expiry
 * and save times.
 */
namespace GalteNo.Storage.Entities;

internal sealed class AccountSessionEntity
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Mobile { get; set; }
    public string ProtectedToken { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime SavedAtUtc { get; set; }
}
