using System.Runtime.Intrinsics.X86;

namespace GalteNo.Installation;

/// <summary>
/// The checks run before the translation engine is launched: whether the CPU supports AVX2 and whether the x64 Visual C++
/// redistributable is installed. Aggregating the findings and any user-facing copy is the consumer's concern.
/// </summary>
internal sealed class TranslationEnvironmentCheckService : ITranslationEnvironmentCheckService
{
    private readonly IPrerequisiteDetectionService _prerequisiteDetectionService;

    public TranslationEnvironmentCheckService(IPrerequisiteDetectionService prerequisiteDetectionService) => _prerequisiteDetectionService = prerequisiteDetectionService;

    /// <summary>
    /// This is settled by the runtime on the current processor, so the answer is fixed for the life
    /// of the process.
    /// </summary>
    public bool IsCpuSupported() => Avx2.IsSupported;

    public bool IsVcRedistInstalled() => _prerequisiteDetectionService.IsVcRedistX64Installed();
}
