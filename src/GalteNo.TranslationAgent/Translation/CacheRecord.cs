namespace GalteNo.TranslationAgent.Translation;

/// <summary>One cached translation and its bookkeeping, the unit the tiers exchange.</summary>
public sealed record CacheRecord(
    TranslationCacheKey Key,
    string Source,
    string Translation,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    int Usage,
    int Origin = 0);
