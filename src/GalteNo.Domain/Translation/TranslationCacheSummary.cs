namespace GalteNo.Domain.Translation;

/// <summary>Local utilization of one content item's translation store.</summary>
/// <param name="ContentId">The content item.</param>
/// <param name="EntryCount">How many translations are stored.</param>
/// <param name="SizeBytes">The store's size on disk.</param>
/// <param name="LastUpdatedUtc">When it last gained an entry, <c>null</c> when it has none.</param>
public sealed record TranslationCacheSummary(
    int ContentId,
    int EntryCount,
    long SizeBytes,
    DateTime? LastUpdatedUtc);
