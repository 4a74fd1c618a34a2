/*
 * Records an installed game keyed by ContentId: install and executable paths, an optional working
 * directory and version, and the install and last-played UTC times.
 */
namespace GalteNo.Storage.Entities;

internal sealed class InstalledGameEntity
{
    public int ContentId { get; set; }
    public string ContentTitle { get; set; } = string.Empty;
    public string InstallPath { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string? WorkingDirectory { get; set; }
    public string? InstalledVersion { get; set; }
    public string SourceBoxTitle { get; set; } = string.Empty;
    public DateTime InstalledAtUtc { get; set; }
    public DateTime? LastPlayedAtUtc { get; set; }
    /// <summary>
    /// IsExternal marks an external game, and ExternalCoverPath is an optional cover path for it.
    /// </summary>
    public bool IsExternal { get; set; }
    public string? ExternalCoverPath { get; set; }
}
