/*
 * Immutable record of one download task for a single part of a content item's download box;
 * trailing values default to zero retries and bytes, no override, a "Downloaded" source and shown
 * in lists.
 */
namespace GalteNo.Domain.Downloads;

public sealed record DownloadTaskInfo(
    Guid Id,
    int ContentId,
    string ContentTitle,
    string BoxTitle,
    string PartTitle,
    int PartIndex,
    string Url,
    string DestinationDirectory,
    string FileName,
    string? Aria2Gid,
    string Status,
    DateTime CreatedAtUtc,
    int RetryCount = 0,
    string? CoverImageUrl = null,
    long TotalBytes = 0,
    long CompletedBytes = 0,
    bool? AutoInstallOverride = null,
    string InstallSource = "Downloaded",
    bool HiddenFromList = false);
