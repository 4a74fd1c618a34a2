/*
 * A cached content summary row: the whole summary serialised to JSON, with its titles kept beside
 * it and the UTC cache time.
 */
namespace GalteNo.Storage.Entities;

internal sealed class ContentCacheEntity
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? PersianTitle { get; set; }
    public string SummaryJson { get; set; } = string.Empty;
    public DateTime CachedAtUtc { get; set; }
}
