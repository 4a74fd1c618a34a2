/*
 * Immutable record of one installation run for a content item, holding its state string, source
 * task ids, timestamps, and optional extraction, ISO mount, installer and error details.
 */
namespace GalteNo.Domain.Installation;

/// <summary>
/// Trailing optional members default to null, so callers may omit them.
/// </summary>
public sealed record InstallationOperation(
    Guid Id,
    int ContentId,
    string ContentTitle,
    string BoxTitle,
    string State,
    IReadOnlyList<Guid> SourceTaskIds,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string? ExtractedDirectory = null,
    string? MountedIsoDriveLetter = null,
    string? MountedIsoPath = null,
    string? InstallerPath = null,
    string? InstallerFrameworkType = null,
    int? InstallerExitCode = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);
