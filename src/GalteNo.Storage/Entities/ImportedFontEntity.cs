namespace GalteNo.Storage.Entities;

/// <summary>
/// A font file the user imported, keyed by its library id.
/// </summary>
internal sealed class ImportedFontEntity
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime ImportedAtUtc { get; set; }
    public bool HasPersianGlyphs { get; set; }
}
