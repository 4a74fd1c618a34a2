using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Figures out where the local PC sits inside the CPU-Mark and G3D benchmark universes
/// by the same lookup the Benchmarks page uses, so my-hardware and /benchmarks can't
/// disagree about which catalog row a CPU/GPU is.
/// </summary>
public interface IHardwareBenchmarkMatcher
{
    /// <summary>
    /// Exact match first, then the strongest family match. Each element may be
    /// <c>null</c> independently: a registry-only CPU ID or an unknown GPU is a
    /// normal "no row" case, not an error.
    /// </summary>
    Task<Result<(HardwareBenchmarkMatch Cpu, HardwareBenchmarkMatch Gpu)>> MatchAsync(
        string detectedCpuModel,
        string detectedGpuModel,
        CancellationToken cancellationToken = default);
}
