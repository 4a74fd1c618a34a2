/*
 * Reads free space and estimates required space per scenario, both in megabytes.
 */
namespace GalteNo.Installation;

public interface IDiskSpaceService
{
    double GetFreeSpaceMb(string path);

    DiskSpaceRequirement EstimateRequirement(
        DiskSpaceScenario scenario,
        double downloadSizeMb,
        double? knownInstalledSizeMb = null);
}
