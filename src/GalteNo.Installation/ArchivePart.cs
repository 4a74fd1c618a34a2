namespace GalteNo.Installation;

/// <summary>
/// One downloaded volume of an archive: the part's title as the download box names it, and the
/// file on disk.
/// </summary>
public sealed record ArchivePart(string PartTitle, string FilePath);
