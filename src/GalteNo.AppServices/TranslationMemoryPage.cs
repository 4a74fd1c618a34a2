using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// One page of the memory and how many lines the query matches.
///
/// The total rides along with the page so the screen can say "۱۲ از ۲۳۵۸" without
/// stitching it together itself, and so paging stops at the real end rather than at
/// the last non-empty response.
/// </summary>
public sealed record TranslationMemoryPage(
    IReadOnlyList<CachedTranslation> Lines,
    int Total);
