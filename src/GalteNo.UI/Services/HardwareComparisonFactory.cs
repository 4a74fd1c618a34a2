/*
 * Builds the figures for the install-time hardware dialog by detecting this machine's CPU, GPU and
 * RAM, then looking up benchmark scores for the machine and for the game's first listed minimum
 * and recommended CPU and GPU. Detection and matching run only when the game has system
 * requirements and detection succeeds; otherwise the user side keeps the placeholder names, zero
 * RAM and null scores. The result, together with the size, folder and optional folders service
 * passed in, goes into a view model that also receives the disk space service.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Content;
using GalteNo.Installation;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Services;

/// <summary>
/// Builds a <see cref="HardwareComparisonViewModel"/> for the game the user just asked to install: what this machine scores against what the game asks for, plus where the
/// installer wants to put it. The dialog that shows that result lives in the UI layer; this only gathers the figures.
/// </summary>
public sealed class HardwareComparisonFactory
{
    private readonly IHardwareBenchmarkMatcher _hardwareBenchmarkMatcher;

    private readonly IHardwareDetectionService _hardwareDetectionService;

    private readonly IDiskSpaceService _diskSpaceService;


    public HardwareComparisonFactory(IHardwareDetectionService hardwareDetectionService, IHardwareBenchmarkMatcher hardwareBenchmarkMatcher,
        IDiskSpaceService diskSpaceService)
    {
        _hardwareDetectionService = hardwareDetectionService;
        _hardwareBenchmarkMatcher = hardwareBenchmarkMatcher;
        _diskSpaceService = diskSpaceService;
    }

    /// <summary>
    /// The size, display title, selected folder and folders service are passed through unchanged.
    /// Only the system requirements in the detail drive the detection and matching below.
    /// </summary>
    public async Task<HardwareComparisonViewModel> CreateAsync(ContentDetail detail, string displayTitle,
        double requiredSpaceMb, string selectedFolder, IDownloadFoldersService? folders = null)
    {
        var requirements = detail.SystemRequirements;

        var userCpuModel = "نامشخص";
        var userGpuModel = "نامشخص";
        double userRamGb = 0;
        int? userCpuScore = null;
        int? userGpuScore = null;

        string? minCpuModel = null;
        string? minGpuModel = null;
        string? recCpuModel = null;
        string? recGpuModel = null;

        int? minCpuScore = null;
        int? minGpuScore = null;
        int? recCpuScore = null;
        int? recGpuScore = null;

        // With no requirements, nothing is detected. All requirement models and scores stay null,
        // and the RAM figures also come out null.
        if (requirements is not null)
        {
            // A failed detection leaves even the requirement model names null, although the
            // requirements exist.
            var hwResult = await _hardwareDetectionService.DetectAsync();
            if (hwResult.IsSuccess)
            {
                var hw = hwResult.Value;
                userCpuModel = hw.CpuModel;
                userGpuModel = hw.GpuModel;
                userRamGb = hw.TotalRamGb;

                minCpuModel = FirstItem(requirements.Minimum?.Cpus)?.Model;
                minGpuModel = FirstItem(requirements.Minimum?.Gpus)?.Model;
                recCpuModel = FirstItem(requirements.Recommended?.Cpus)?.Model;
                recGpuModel = FirstItem(requirements.Recommended?.Gpus)?.Model;

                // The machine is always matched once detection succeeds. A tier is matched only
                // when at least one of its two models is non-blank, and a blank side is sent as an
                // empty string.
                var userMatchResult = await _hardwareBenchmarkMatcher.MatchAsync(hw.CpuModel, hw.GpuModel);
                var minMatchResult = !string.IsNullOrWhiteSpace(minCpuModel) || !string.IsNullOrWhiteSpace(minGpuModel)
                    ? await _hardwareBenchmarkMatcher.MatchAsync(minCpuModel ?? string.Empty, minGpuModel ?? string.Empty)
                    : null;
                var recMatchResult = !string.IsNullOrWhiteSpace(recCpuModel) || !string.IsNullOrWhiteSpace(recGpuModel)
                    ? await _hardwareBenchmarkMatcher.MatchAsync(recCpuModel ?? string.Empty, recGpuModel ?? string.Empty)
                    : null;

                // A failed user match leaves both user scores null rather than falling back to
                // anything.
                userCpuScore = userMatchResult.IsSuccess ? userMatchResult.Value.Cpu.BenchmarkScore : null;
                userGpuScore = userMatchResult.IsSuccess ? userMatchResult.Value.Gpu.BenchmarkScore : null;

                if (minMatchResult is not null && minMatchResult.IsSuccess)
                {
                    minCpuScore = minMatchResult.Value.Cpu.BenchmarkScore;
                    minGpuScore = minMatchResult.Value.Gpu.BenchmarkScore;
                }
                // A score from a successful match wins. When none was assigned, because the match
                // was skipped, failed or gave no value, the score stored on the first listed item
                // is used. For example, a skipped match with a stored CPU score of 4000 gives
                // 4000.
                minCpuScore ??= FirstItem(requirements.Minimum?.Cpus)?.BenchmarkScore;
                minGpuScore ??= FirstItem(requirements.Minimum?.Gpus)?.BenchmarkScore;

                if (recMatchResult is not null && recMatchResult.IsSuccess)
                {
                    recCpuScore = recMatchResult.Value.Cpu.BenchmarkScore;
                    recGpuScore = recMatchResult.Value.Gpu.BenchmarkScore;
                }
                recCpuScore ??= FirstItem(requirements.Recommended?.Cpus)?.BenchmarkScore;
                recGpuScore ??= FirstItem(requirements.Recommended?.Gpus)?.BenchmarkScore;
            }
        }

        // The minimum and recommended RAM figures come straight from the requirements, so they are
        // filled even when detection failed.
        return new HardwareComparisonViewModel(_diskSpaceService)
        {
            FoldersService = folders,
            GameTitle = displayTitle,
            RequiredSpaceMb = requiredSpaceMb,
            SelectedFolder = selectedFolder,
            UserCpuModel = userCpuModel,
            UserCpuScore = userCpuScore,
            MinCpuModel = minCpuModel,
            MinCpuScore = minCpuScore,
            RecCpuModel = recCpuModel,
            RecCpuScore = recCpuScore,
            UserGpuModel = userGpuModel,
            UserGpuScore = userGpuScore,
            MinGpuModel = minGpuModel,
            MinGpuScore = minGpuScore,
            RecGpuModel = recGpuModel,
            RecGpuScore = recGpuScore,
            UserRamGb = userRamGb,
            MinRamGb = requirements?.Minimum?.RamGb,
            RecRamGb = requirements?.Recommended?.RamGb
        };
    }

    /// <summary>
    /// Only the first entry of a list counts. A null or empty list gives null, so the model and
    /// stored score for that tier are null too.
    /// </summary>
    private static HardwareItem? FirstItem(IReadOnlyList<HardwareItem>? items) => items?.Count > 0 ? items[0] : null;
}
