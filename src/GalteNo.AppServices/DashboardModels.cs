/*
 * Immutable records that carry dashboard data: per-game entries, totals, translation settings, and
 * disk and hardware status.
 */
namespace GalteNo.AppServices;

/// <summary>
/// The trailing parameters default to null, so callers may leave out the added and installed dates,
/// the alternate titles and the release year.
/// </summary>
public sealed record DashboardGame(
    int ContentId,
    string Title,
    string CoverUrl,
    DateTime? LastPlayedUtc,
    TimeSpan TotalPlayed,
    bool IsInstalled,
    bool IsRunning,
    bool HasTranslationProfile,
    DateTime? AddedAtUtc = null,
    string? OriginalTitle = null,
    string? PersianName = null,
    int? ReleaseYear = null,
    DateTime? InstalledAtUtc = null);

/// <summary>
/// DownloadCount and PlayedGameCount fall back to zero when they are omitted.
/// </summary>
public sealed record DashboardStats(
    int InstalledCount,
    TimeSpan TotalPlayed,
    long UsedBytes,
    int ActiveDownloads,
    int DownloadCount = 0,
    int PlayedGameCount = 0);

public sealed record TranslationSummary(
    int ConfiguredGames,
    bool FeatureEnabled);

public sealed record SystemStatus(
    IReadOnlyList<DiskReading> Disks,
    DetectedHardware Hardware);

/// <summary>
/// Free space is given in megabytes as a double, together with a DiskLevel.
/// </summary>
public sealed record DiskReading(string Label, double FreeMegabytes, DiskLevel Level);
