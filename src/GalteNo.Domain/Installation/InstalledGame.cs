/*
 * Immutable record of an installed game's location, launch paths, version and source box title.
 */
namespace GalteNo.Domain.Installation;

/// <summary>
/// LastPlayedAtUtc defaults to null; IsExternal defaults to false.
/// </summary>
public sealed record InstalledGame(
    int ContentId,
    string ContentTitle,
    string InstallPath,
    string ExecutablePath,
    string WorkingDirectory,
    string InstalledVersion,
    string SourceBoxTitle,
    DateTime InstalledAtUtc,
    DateTime? LastPlayedAtUtc = null,
    bool IsExternal = false,
    string? ExternalCoverPath = null);
