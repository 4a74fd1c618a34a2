/*
 * Holds the settings for one translation session as an immutable positional record, with a factory
 * that fills only the required values and leaves every optional one at its declared default.
 */
using System.Collections.Generic;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationIpc;

/// <summary>
/// The fourteen parameters before CaptureRegion have no default and must be passed. The later ones
/// can be left out or named. Record equality compares each member, but the Providers list is
/// compared by reference, not by its contents.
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
    int OcrThreads = 0,
    bool AutoTextStyle = true,
    int TextAlignment = 0,
    string? OverlayFontFamily = null,
    bool OverlayBold = false,
    TranslationProviderKind Provider = TranslationProviderKind.LibreTranslate,
    string? ApiKey = null,
    string? ProviderModel = null,
    string? ProviderBaseUrl = null,
    bool AutoBorderless = false,
    CaptureAreas? CaptureAreas = null,
    string? Hotkeys = null,
    IReadOnlyList<ProviderChoice>? Providers = null,
    AreaProfiles? AreaProfiles = null,
    double OverlayFontScale = 1,
    bool HotkeySound = true,
    string? StyleBrief = null)
{
    public static SessionParameters CreateDefault(int contentId)
    {
        // Named arguments bind each required value, and every optional member keeps its default,
        // for example Provider as LibreTranslate and OverlayFontScale as 1. The confidence
        // thresholds are whole numbers such as 78, while coverage and similarity are fractions
        // such as 0.5.
        return new SessionParameters(
            ContentId: contentId,
            SourceLanguage: "eng",
            TargetLanguage: "fas",
            MinIntervalMs: 400,
            OverlayFontSizePx: 30,
            OverlayTextColorArgb: 0xFFF5F5EEu,
            OverlayBackgroundArgb: 0u,
            OverlayFontPath: null,
            MinConfidence: 78,
            KeepConfidence: 65,
            WordMinConfidence: 50,
            MinWordCoverage: 0.5,
            SameTextSimilarity: 0.6,
            OcrEngine: TranslationOcrEngine.Auto);
    }
}
