using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// داده‌های مرجع بنچمارک سخت‌افزاری از سرور Lorvedex (عمومی، بدون API Key).
/// </summary>
/// <param name="Cpus">مدل‌های CPU به همراه امتیاز بنچمارک.</param>
/// <param name="Gpus">مدل‌های GPU به همراه امتیاز بنچمارک.</param>
public sealed record HardwareBenchmarkReference(
    IReadOnlyList<HardwareItem> Cpus,
    IReadOnlyList<HardwareItem> Gpus);

/// <summary>
/// دریافت داده‌های مرجع بنچمارک سخت‌افزاری.
/// </summary>
public interface IHardwareBenchmarkApiClient
{
    /// <summary>
    /// Returns a Result instead of throwing for network and HTTP failures; a successful reference
    /// may still have empty CPU and GPU lists.
    /// </summary>
    Task<Result<HardwareBenchmarkReference>> GetReferenceDataAsync(
        CancellationToken cancellationToken = default);
}
