namespace GalteNo.UI.ViewModels;

/// <summary>
/// Website panel'e session token cookie'sini enjekte etmek için istek.
/// </summary>
public sealed record SessionCookieRequest(
    string Token,
    DateTime? ExpiresAtUtc,
    bool Reload,
    string? NavigateToPath = null);
