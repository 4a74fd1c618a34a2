/*
 * The global translation settings row: provider, key, model and base URL, request pacing, overlay
 * font and colours, OCR engine and confidence thresholds, hotkeys, and feature switches.
 */
namespace GalteNo.Storage.Entities;

internal sealed class TranslationSettingsEntity
{
    public int Id { get; set; }
    public int Provider { get; set; }
    /// <summary>
    /// MigrateStorageAsync encrypts a plain-text ApiKey left in older data in place, and skips a
    /// key that the protector already recognises as protected.
    /// </summary>
    public string? ApiKey { get; set; }
    public int SpeedPreset { get; set; }
    public int MinIntervalMs { get; set; }
    public string FontFamilyId { get; set; } = string.Empty;
    public int FontWeight { get; set; }
    public double FontSizePx { get; set; }
    /// <summary>
    /// Both colours are stored as packed ARGB integers.
    /// </summary>
    public int TextColorArgb { get; set; }
    public int BackgroundColorArgb { get; set; }
    public int CaptureAreaMode { get; set; }
    public double MinConfidence { get; set; }
    public double KeepConfidence { get; set; }
    public double WordMinConfidence { get; set; }
    public double MinWordCoverage { get; set; }
    public double SameTextSimilarity { get; set; }
    public int OcrEngine { get; set; }
    public int OcrThreads { get; set; }
    public bool AutoTextStyle { get; set; }
    public int TextAlignment { get; set; }
    public string? ProviderModel { get; set; }
    public string? ProviderBaseUrl { get; set; }
    public bool AutoBorderless { get; set; }
    public string? Hotkeys { get; set; }
    /// <summary>
    /// ProtectLegacySecretsAsync rewrites only ApiKey and leaves ProviderProfilesProtected as it
    /// finds it.
    /// </summary>
    public string? ProviderProfilesProtected { get; set; }
    public double? FontScale { get; set; }
    public bool? HotkeySound { get; set; }
    public bool? TranslatorEnabled { get; set; }
    public bool? ShareTranslations { get; set; }
    public bool? AutoPrepareAtmosphere { get; set; }
}
