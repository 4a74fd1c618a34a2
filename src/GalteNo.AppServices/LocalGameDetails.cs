using GalteNo.Domain.Library;
using GalteNo.Domain.Playtime;

namespace GalteNo.AppServices;

/// <summary>
/// All vy-data för en spelsida i ett enda objekt.
/// </summary>
public sealed record LocalGameDetails(
    int ContentId,
    string Title,
    string CoverUrl,
    GameBadge Badge,
    bool IsInstalled,
    bool IsRunning,
    bool IsFavorite,
    string? InstallPath,
    string? ExecutablePath,
    string Version,
    DateTime? InstalledAtUtc,
    string DownloadFolder,
    long SizeBytes,
    TimeSpan TotalPlayed,
    int SessionCount,
    DateTime? LastPlayedUtc,
    IReadOnlyList<PlaySession> RecentSessions,
    bool HasTranslationProfile,
    int TranslationAreaCount,
    bool IsExternal = false,
    GameEditorial? Editorial = null);
