namespace GalteNo.TranslationIpc;

/// <summary>Cached translations of one game and language pair, sent either way.</summary>
public sealed record CacheBatch(
    int ContentId,
    string SourceLanguage,
    string TargetLanguage,
    IReadOnlyList<CacheEntryDto> Entries);

/// <summary>Origin travels as the number of TranslationCacheOrigin.</summary>
public sealed record CacheEntryDto(
    string Hash,
    string Source,
    string Translation,
    string Provider,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    int Usage,
    int Origin);

/// <summary>Glossary terms of one game, sent either way.</summary>
public sealed record GlossaryBatch(int ContentId, IReadOnlyList<GlossaryEntryDto> Entries);

/// <summary>Kind travels as the number of GlossaryKind.</summary>
public sealed record GlossaryEntryDto(
    string Term,
    string Translation,
    int Kind,
    bool UserEdited,
    int Uses,
    DateTime UpdatedUtc,
    bool Reviewed);

/// <summary>What one provider was asked for since the last report.</summary>
public sealed record ProviderUsageDto(string Provider, int Requests, long Tokens, long Characters);
