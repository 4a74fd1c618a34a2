/*
 * Fetches CPU and GPU benchmark reference data with one GET and maps it into a
 * HardwareBenchmarkReference wrapped in a Result. Non-success status codes, a null body, and
 * request or cancellation exceptions all become failure Results; other exceptions, such as JSON
 * parse errors, still propagate.
 */
using System.Net.Http.Json;
using GalteNo.Api.Dto;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// دریافت داده‌های مرجع بنچمارک سخت‌افزاری از Lorvedex (عمومی، بدون API Key).
/// </summary>
internal sealed class HardwareBenchmarkApiClient : IHardwareBenchmarkApiClient
{
    private readonly HttpClient _httpClient;

    public HardwareBenchmarkApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<Result<HardwareBenchmarkReference>> GetReferenceDataAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The relative path resolves against the injected client's BaseAddress, and the
            // response is disposed when the method exits.
            using var response = await _httpClient.GetAsync("api/hardware-benchmarks", cancellationToken).ConfigureAwait(false);

            // A 404 is reported as InvalidResponse with "HTTP 404", not as NotFound.
            if (!response.IsSuccessStatusCode)
                return Result.Failure<HardwareBenchmarkReference>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));

            var dto = await response.Content
                .ReadFromJsonAsync<HardwareBenchmarksResponseDto>(cancellationToken)
                .ConfigureAwait(false);

            if (dto is null)
                return Result.Failure<HardwareBenchmarkReference>(ApiErrors.InvalidResponse("empty body"));

            // Null arrays become empty lists, so a body with no CPU entries still succeeds with
            // zero CPUs.
            var cpus = (dto.Cpus ?? []).Select(ToHardwareItem).ToList();
            var gpus = (dto.Gpus ?? []).Select(ToHardwareItem).ToList();

            return Result.Success(new HardwareBenchmarkReference(cpus, gpus));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both timeouts and caller cancellation, so a cancelled
            // call returns a network failure instead of throwing.
            return Result.Failure<HardwareBenchmarkReference>(ApiErrors.Network(exception));
        }
    }

    private static HardwareItem ToHardwareItem(HardwareBenchmarkEntryDto dto) =>
        new()
        {
            Model = dto.Model,
            BenchmarkScore = dto.BenchmarkScore
        };
}
