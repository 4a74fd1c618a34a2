/*
 * Persists one download task, keyed by a Guid, for one part of one content's box: the source Url,
 * target directory and file name, a status string, byte progress and retry count.
 */
namespace GalteNo.Storage.Entities;

internal sealed class DownloadTaskEntity
{
    public Guid Id { get; set; }
    public int ContentId { get; set; }
    public string ContentTitle { get; set; } = string.Empty;
    public string BoxTitle { get; set; } = string.Empty;
    public string? CoverImageUrl { get; set; }
    public int PartIndex { get; set; }
    public string PartTitle { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string DestinationDirectory { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long CompletedBytes { get; set; }
    public string? Aria2Gid { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int RetryCount { get; set; }
    /// <summary>
    /// InstallSource defaults to "Downloaded" on a new instance, and AutoInstallOverride is
    /// nullable, so it has three states: true, false or unset.
    /// </summary>
    public string InstallSource { get; set; } = "Downloaded";
    public bool? AutoInstallOverride { get; set; }
    public bool HiddenFromList { get; set; }
}
