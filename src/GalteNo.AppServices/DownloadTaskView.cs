/*
 * A positional record describing one download part for display: titles, file name, status, byte
 * progress and speed, error, retries and install options, with defaulted trailing list fields.
 */
namespace GalteNo.AppServices;

public sealed record DownloadTaskView(
    Guid Id,
    int ContentId,
    string ContentTitle,
    string BoxTitle,
    string PartTitle,
    string FileName,
    string Status,
    long TotalBytes,
    long CompletedBytes,
    long SpeedBytesPerSecond,
    string? ErrorMessage,
    int RetryCount,
    string? CoverImageUrl,
    string? DestinationDirectory,
    bool? AutoInstallOverride,
    string InstallSource,
    DateTime CreatedAtUtc = default,
    bool HiddenFromList = false,
    int? QueuePosition = null);
