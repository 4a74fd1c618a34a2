namespace GalteNo.Storage.Entities;

/// <summary>
/// One glossary term of one game; TermKey is the folded form of Term.
/// </summary>
internal sealed class GameGlossaryEntryEntity
{
    public int Id { get; set; }
    public int ContentId { get; set; }
    public string TermKey { get; set; } = string.Empty;
    public string Term { get; set; } = string.Empty;
    public string Translation { get; set; } = string.Empty;
    public int Kind { get; set; }
    public bool UserEdited { get; set; }
    public int Uses { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    /// <summary>
    /// Null on rows saved before the review flag existed; those read as reviewed.
    /// </summary>
    public bool? Reviewed { get; set; }
}
