namespace GalteNo.AppServices;

/// <summary>A coarse update about the catalog sync in the background.</summary>
/// <param name="Phase">Which stage the sync is in.</param>
/// <param name="Message">Short note for the shell, or <c>null</c> for no line.</param>
/// <param name="CurrentPage">Page being read while <c>"syncing"</c>.</param>
/// <param name="TotalPages">Pages expected, once the count is known.</param>
public sealed record SyncStatus(
    string Phase,
    string? Message,
    int? CurrentPage = null,
    int? TotalPages = null);
