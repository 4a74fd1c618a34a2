/*
 * Content sync progress: the current phase, a page position out of an optional total, the last
 * full and incremental sync times, and a sync version.
 */
namespace GalteNo.Storage.Entities;

internal sealed class SyncStateEntity
{
    public int Id { get; set; }
    public string Phase { get; set; } = string.Empty;
    public int CurrentPage { get; set; }
    public int? TotalPages { get; set; }
    public DateTime? LastFullSyncAtUtc { get; set; }
    public DateTime? LastIncrementalSyncAtUtc { get; set; }
    public string? LastContentPublishedAt { get; set; }
    public int SyncVersion { get; set; }
}
