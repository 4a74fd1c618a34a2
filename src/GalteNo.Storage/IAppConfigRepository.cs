/*
 * Defines reads and writes for launcher-wide preferences and state: the My Games and launcher
 * preference objects, the last profile shown, JSON strings for library folders, download
 * automation and My Games state, the theme mode, the first-run flag and the last content sync
 * time. Most values have a matching getter and setter, so a caller reads the current value,
 * changes it and writes it back.
 */
using GalteNo.Domain.Appearance;
using GalteNo.Domain.Library;

namespace GalteNo.Storage;

public interface IAppConfigRepository
{
    Task<MyGamesPreferences> GetMyGamesPreferencesAsync(CancellationToken cancellationToken = default);
    Task SetMyGamesPreferencesAsync(MyGamesPreferences preferences, CancellationToken cancellationToken = default);

    // Reserves the next synthetic content id for a game added manually.
    Task<int> AllocateExternalContentIdAsync(CancellationToken cancellationToken = default);

    Task<LauncherPreferences> GetLauncherPreferencesAsync(CancellationToken cancellationToken = default);
    Task SetLauncherPreferencesAsync(LauncherPreferences preferences, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the three profile fields as one tuple, any of which may be null, and
    /// SetLastProfileAsync takes the same three values.
    /// </summary>
    Task<(string? Name, string? AvatarUrl, int? UserId)> GetLastProfileAsync(CancellationToken cancellationToken = default);
    Task SetLastProfileAsync(string? name, string? avatarUrl, int? userId, CancellationToken cancellationToken = default);

    // Custom library folders for MyGames, serialised as a JSON string array.
    Task<string?> GetLibraryFoldersJsonAsync(CancellationToken cancellationToken = default);
    Task SetLibraryFoldersJsonAsync(string json, CancellationToken cancellationToken = default);

    // Download auto-install and auto-update switches, serialised as a small JSON object.
    Task<string?> GetDownloadAutomationJsonAsync(CancellationToken cancellationToken = default);
    Task SetDownloadAutomationJsonAsync(string json, CancellationToken cancellationToken = default);

    /// <summary>
    /// These JSON getters and setters pass strings through as they are, so serialising and parsing
    /// them is up to the callers.
    /// </summary>
    Task<string?> GetMyGamesStateJsonAsync(CancellationToken cancellationToken = default);
    Task SetMyGamesStateJsonAsync(string json, CancellationToken cancellationToken = default);

    Task<string?> GetThemeModeAsync(CancellationToken cancellationToken = default);
    Task SetThemeModeAsync(string mode, CancellationToken cancellationToken = default);
    /// <summary>
    /// The first-run flag can only be set here, because MarkFirstRunCompletedAsync takes no value
    /// and there is no reset.
    /// </summary>
    Task<bool> IsFirstRunCompletedAsync(CancellationToken cancellationToken = default);
    Task MarkFirstRunCompletedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The getter may return null when no sync time is stored, and the setter takes a UTC
    /// timestamp.
    /// </summary>
    Task<DateTime?> GetLastContentSyncAtAsync(CancellationToken cancellationToken = default);
    Task SetLastContentSyncAtAsync(DateTime utcTimestamp, CancellationToken cancellationToken = default);
}
