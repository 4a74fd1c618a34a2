using System.Security.Cryptography;
using System.Text;
using GalteNo.Common.Security;

namespace GalteNo.Storage;

/// <summary>
/// Windows DPAPI for the current user: a protected value is the marker followed by the base64 of
/// the encrypted UTF-8 bytes, so only this user on this machine can read it back.
/// </summary>
internal sealed class DpapiSecretProtector : ISecretProtector
{
    private const string Marker = "dpapi:";

    public string Protect(string plainText)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
        return Marker + Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Empty, plain or damaged values, and values protected by another user, give null.
    /// </summary>
    public string? Unprotect(string? protectedText)
    {
        if (!IsProtected(protectedText))
        {
            return null;
        }

        try
        {
            var encrypted = Convert.FromBase64String(protectedText![Marker.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    public bool IsProtected(string? value) =>
        value is not null && value.StartsWith(Marker, StringComparison.Ordinal);
}
