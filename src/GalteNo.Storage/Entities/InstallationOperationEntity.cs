/*
 * Tracks one install operation by Guid through its State string, recording the extracted folder,
 * mounted ISO, installer path, framework and exit code, and any error code and message.
 */
namespace GalteNo.Storage.Entities;

internal sealed class InstallationOperationEntity
{
    public Guid Id { get; set; }
    public int ContentId { get; set; }
    public string ContentTitle { get; set; } = string.Empty;
    public string BoxTitle { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string? ExtractedDirectory { get; set; }
    public string? MountedIsoDriveLetter { get; set; }
    public string? MountedIsoPath { get; set; }
    /// <summary>
    /// SourceTaskIdsJson holds a JSON list of source task ids and defaults to an empty array.
    /// </summary>
    public string SourceTaskIdsJson { get; set; } = "[]";
    public string? InstallerPath { get; set; }
    public string? InstallerFrameworkType { get; set; }
    public int? InstallerExitCode { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
