/*
 * Per-game translation settings keyed by ContentId: the languages, an enable flag, OCR and capture
 * areas, an optional provider override and atmosphere text.
 */
namespace GalteNo.Storage.Entities;

internal sealed class GameTranslationProfileEntity
{
    public int ContentId { get; set; }
    public bool Enabled { get; set; }
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    /// <summary>
    /// OcrAreasJson defaults to an empty JSON array, and all four CaptureRegion values are
    /// nullable, so a row may have no capture region.
    /// </summary>
    public string OcrAreasJson { get; set; } = "[]";
    public DateTime? LastConfiguredAtUtc { get; set; }
    public double? CaptureRegionLeft { get; set; }
    public double? CaptureRegionTop { get; set; }
    public double? CaptureRegionWidth { get; set; }
    public double? CaptureRegionHeight { get; set; }
    public string? CaptureAreasJson { get; set; }
    public string? AreaProfilesJson { get; set; }
    public int? ProviderOverride { get; set; }

    public string? AtmosphereDescription { get; set; }
    public string? AtmosphereBrief { get; set; }
    public bool? AtmosphereAuto { get; set; }
    public DateTime? AtmosphereUpdatedUtc { get; set; }
}
