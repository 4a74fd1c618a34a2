/*
 * Holds every setting for one translation session in a single immutable record. Callers either
 * pass all values or call CreateDefault, which fills the required ones from fixed literals and
 * TranslationSettings constants. Equality compares values, and copies can be changed with `with`
 * expressions.
 */
using System.Collections.Generic;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationIpc;

/// <summary>
/// The first fourteen positional parameters, through OcrEngine, are required. All later ones have
/// defaults, so callers name only those they change.
/// </summary>
public sealed record SessionParameters(
    int ContentId,
    string SourceLanguage,
    string TargetLanguage,
    int MinIntervalMs,
    double OverlayFontSizePx,
    uint OverlayTextColorArgb,
    uint OverlayBackgroundArgb,
    string? OverlayFontPath,
    double MinConfidence,
    double KeepConfidence,
    double WordMinConfidence,
    double MinWordCoverage,
    double SameTextSimilarity,
    TranslationOcrEngine OcrEngine,
    NormalizedCaptureRegion? CaptureRegion = null,
    int OcrThreads = TranslationSettings.DefaultOcrThreads,
    bool AutoTextStyle = true,
    int TextAlignment = 0,
    string? OverlayFontFamily = null,
    bool OverlayBold = false,
    TranslationProviderKind Provider = TranslationProviderKind.GoogleFree,
    string? ApiKey = null,
    string? ProviderModel = null,
    string? ProviderBaseUrl = null,
    bool AutoBorderless = false,
    CaptureAreas? CaptureAreas = null,
    string? Hotkeys = null,
    IReadOnlyList<ProviderChoice>? Providers = null,
    AreaProfiles? AreaProfiles = null,
    double OverlayFontScale = 1.0,
    bool HotkeySound = true,
    string? StyleBrief = null,
    bool OverlayAutoTextColor = true,
    bool OverlayAutoBackground = false)
{
    /// <summary>
    /// Passes only the fourteen required values by name, so each optional parameter keeps its
    /// declared default. For example, Provider stays GoogleFree, OverlayFontScale stays 1.0 and
    /// CaptureRegion stays null. The thresholds are read from TranslationSettings rather than
    /// repeated as literals.
    /// </summary>
    public static SessionParameters CreateDefault(int contentId) => new(
        ContentId: contentId,
        SourceLanguage: "eng",
        TargetLanguage: "fas",
        MinIntervalMs: 400,
        OverlayFontSizePx: 30,
        OverlayTextColorArgb: 0xFFF5F5EE,
        OverlayBackgroundArgb: 0x00000000,
        OverlayFontPath: null,
        MinConfidence: TranslationSettings.DefaultMinConfidence,
        KeepConfidence: TranslationSettings.DefaultKeepConfidence,
        WordMinConfidence: TranslationSettings.DefaultWordMinConfidence,
        MinWordCoverage: TranslationSettings.DefaultMinWordCoverage,
        SameTextSimilarity: TranslationSettings.DefaultSameTextSimilarity,
        OcrEngine: TranslationSettings.DefaultOcrEngine);
}
