using System.Collections.Generic;

namespace GalteNo.AppServices;

/// <summary>
/// Snapshot of the host machine's resources, so an installation can show how it fits the
/// hardware it will run on. Immutable: detection is point-in-time.
/// </summary>
/// <remarks>
/// Fields the host could not determine carry an empty string or <c>null</c> rather than faking
/// a value, so the UI can show its own "Unknown" state without guessing.
/// </remarks>
public sealed class DetectedHardware
{
    /// <summary>CPU display name, or empty when unreported.</summary>
    public string CpuModel { get; init; } = string.Empty;

    /// <summary>
    /// Display adapter VRAM, in GB, or <c>null</c> when unknown.
    /// </summary>
    public double? GpuVramGb { get; init; }

    /// <summary>Display adapter name, or empty when none was reported.</summary>
    public string GpuModel { get; init; } = string.Empty;

    /// <summary>Total physical memory, in GB.</summary>
    public double TotalRamGb { get; init; }

    /// <summary>Host operating system caption, or empty when unreported.</summary>
    public string OperatingSystemCaption { get; init; } = string.Empty;

    /// <summary>
    /// This host's estimated DirectX version, or empty when it could not be determined.
    /// </summary>
    public string EstimatedDirectXVersion { get; init; } = string.Empty;

    /// <summary>
    /// Listed in whatever order detection reported them; empty rather than null when no drive could
    /// be read, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<DriveSpaceInfo> Drives { get; init; } = System.Array.Empty<DriveSpaceInfo>();
}

/// <summary>One logical drive's free space, in GB.</summary>
public sealed class DriveSpaceInfo
{
    /// <summary>
    /// Drive root as reported by the host, used as the display key for the drive.
    /// </summary>
    public string RootPath { get; init; } = string.Empty;

    /// <summary>
    /// Fractional GB, so a drive with a few hundred MB free still shows a value above zero.
    /// </summary>
    public double FreeSpaceGb { get; init; }
}
