/*
 * Caches one content detail as JSON, keyed by Id, with its UTC cache time.
 */
namespace GalteNo.Storage.Entities;

internal sealed class ContentDetailCacheEntity
{
    public int Id { get; set; }
    public string DetailJson { get; set; } = string.Empty;
    public DateTime CachedAtUtc { get; set; }
}
