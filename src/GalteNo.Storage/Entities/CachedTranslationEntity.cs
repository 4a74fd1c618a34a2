namespace GalteNo.Storage.Entities;

/// <summary>
/// A translated line in the legacy shared table; rows here are moved into the per-game cache files
/// the first time a game's cache is opened.
/// </summary>
internal sealed class CachedTranslationEntity
{
    public int ContentId { get; set; }
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string TextHash { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
    public string Translation { get; set; } = string.Empty;
    public int Origin { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    /// <summary>
    /// Null on rows saved before providers were recorded; those read as the free provider.
    /// </summary>
    public string? ProviderId { get; set; }
    public int UsageCount { get; set; }
    public DateTime? SyncedAtUtc { get; set; }
}
