/*
 * Describes one cached translation of a text between two languages, with its origin, provider and
 * usage details.
 */
namespace GalteNo.Domain.Translation;

/// <summary>
/// SyncedAtUtc may be left out at construction and is then null.
/// </summary>
public sealed record CachedTranslation(
    int ContentId,
    string SourceLanguage,
    string TargetLanguage,
    string TextHash,
    string SourceText,
    string Translation,
    TranslationCacheOrigin Origin,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string ProviderId,
    int UsageCount,
    DateTime? SyncedAtUtc = null);
