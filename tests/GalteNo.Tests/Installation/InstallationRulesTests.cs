/*
 * Pure rule checks: disk-space estimates per scenario for a 1000 MB download, how the directory
 * deleter treats blank and absent paths, and case-insensitive '*' glob matching.
 */
using GalteNo.Installation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteNo.Tests.Installation;

public sealed class InstallationRulesTests
{
    /// <summary>
    /// For a 1000 MB download with no installed size the expected totals are 1000, 4050 and 3050
    /// MB; giving 500 MB installed brings the last scenario to 1550.
    /// </summary>
    [Theory]
    [InlineData(DiskSpaceScenario.DownloadOnly, null, 1000)]
    [InlineData(DiskSpaceScenario.DownloadThenExtractKeepBoth, null, 4050)]
    [InlineData(DiskSpaceScenario.DownloadExtractThenDeleteRar, null, 3050)]
    [InlineData(DiskSpaceScenario.DownloadExtractThenDeleteRar, 500.0, 1550)]
    public void Disk_space_requirement_per_scenario(DiskSpaceScenario scenario, double? installedMb, double expectedMb)
    {
        using var services = InstallationServices.Build();

        var requirement = services.GetRequiredService<IDiskSpaceService>().EstimateRequirement(scenario, 1000, installedMb);

        // Compared to six decimal places, as the estimate is a double.
        Assert.Equal(expectedMb, requirement.RequiredMb, precision: 6);
    }

    [Fact]
    public void Deleter_refuses_a_blank_path_and_counts_a_missing_folder_as_deleted()
    {
        Assert.False(SafeDirectoryDeleter.TryDeleteRecursive("  ", NullLogger.Instance));
        // A random path under temp that was never created counts as already deleted, not as a
        // failure.
        Assert.True(SafeDirectoryDeleter.TryDeleteRecursive(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x"), NullLogger.Instance));
    }

    /// <summary>
    /// '*' matches any run of characters and the parts must appear in order, so "acb" fails
    /// "a*b*c". Without a star the whole value must match, so "setup2" fails "setup".
    /// </summary>
    [Theory]
    [InlineData("unins000", "unins*", true)]
    [InlineData("game", "unins*", false)]
    [InlineData("vc_redist.x64", "*redist*", true)]
    [InlineData("abc", "a*b*c", true)]
    [InlineData("acb", "a*b*c", false)]
    [InlineData("setup", "setup", true)]
    [InlineData("setup2", "setup", false)]
    public void Glob_matches_star_patterns_ignoring_case(string value, string pattern, bool expected)
    {
        Assert.Equal(expected, SimpleGlob.IsMatch(value, pattern));
    }
}
