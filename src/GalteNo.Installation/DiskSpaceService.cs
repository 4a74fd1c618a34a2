/*
 * Converts a path's drive free space to megabytes and estimates the rough space a download needs
 * under each scenario; the two methods share no state and can be called in any order.
 */
namespace GalteNo.Installation;

/// <summary>
/// Reads the free space of the drive holding a path and estimates how much
/// space a download needs in each <see cref="DiskSpaceScenario"/>.
/// </summary>
internal sealed class DiskSpaceService : IDiskSpaceService
{
    /// <summary>
    /// The extracted copy is assumed to be 5% larger than the download.
    /// </summary>
    private const double ExtractedSizeMultiplier = 1.05;
    /// <summary>
    /// With no known installed size, the installed game is assumed to be twice the download size.
    /// </summary>
    private const double DefaultInstalledSizeMultiplier = 2.0;

    public double GetFreeSpaceMb(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return 0;
        }

        try
        {
            string? root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return 0;
            }

            var driveInfo = new DriveInfo(root);
            // Bytes become megabytes by dividing by 1024 twice; a drive that isn't ready reports 0
            // MB free.
            return driveInfo.IsReady ? driveInfo.AvailableFreeSpace / 1024.0 / 1024.0 : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any failure to read the drive is reported as 0 MB free instead of being thrown.
            return 0;
        }
    }

    public DiskSpaceRequirement EstimateRequirement(
        DiskSpaceScenario scenario,
        double downloadSizeMb,
        double? knownInstalledSizeMb = null)
    {
        double estimatedExtractedMb = downloadSizeMb * ExtractedSizeMultiplier;
        double estimatedFinalInstalledMb =
            knownInstalledSizeMb ?? (downloadSizeMb * DefaultInstalledSizeMultiplier);

        // For a 1000 MB download with no known installed size, extracted is 1050 and installed is
        // 2000, so KeepBoth needs 4050, DeleteRar 3050 and DownloadOnly 1000; unlisted scenarios
        // fall back to the download size.
        double roughRequiredMb = scenario switch
        {
            DiskSpaceScenario.DownloadOnly => downloadSizeMb,
            DiskSpaceScenario.DownloadThenExtractKeepBoth => downloadSizeMb + estimatedExtractedMb + estimatedFinalInstalledMb,
            DiskSpaceScenario.DownloadExtractThenDeleteRar => estimatedExtractedMb + estimatedFinalInstalledMb,
            _ => downloadSizeMb,
        };

        return new DiskSpaceRequirement(
            roughRequiredMb,
            EstimatedExtractedMb: estimatedExtractedMb,
            EstimatedFinalInstalledMb: estimatedFinalInstalledMb);
    }
}
