/*
 * Holds the paged catalogue sync's phase, page position, last sync times and a version number.
 */
namespace GalteNo.Domain.Sync;

/// <summary>Durable state for the client's paged catalogue sync.</summary>
public sealed record SyncState(
    string Phase,
    int CurrentPage,
    int? TotalPages,
    DateTime? LastFullSyncAtUtc,
    DateTime? LastIncrementalSyncAtUtc,
    string? LastContentPublishedAt,
    int SyncVersion)
{
    public const int CurrentSyncVersion = 1;
    /// <summary>
    /// Built anew on each read: page 1, unknown page total, no sync times.
    /// </summary>
    public static SyncState NotStarted => new("NotStarted", 1, null, null, null, null, CurrentSyncVersion);
}
