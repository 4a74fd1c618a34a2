/*
 * Reads the CPU and GPU benchmark lists from a JSON resource embedded in this assembly and maps
 * each entry to a HardwareItem. The resulting HardwareBenchmarkReference is cached in a static
 * field for the rest of the process. Load uses double-checked locking: a lock-free read of the
 * cache, then a second check under the lock so only one thread parses. A missing resource or a
 * null result throws InvalidOperationException and leaves the cache unset, so a later call tries
 * again.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteNo.Api;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// Loads the bundled hardware benchmark dataset (Resources/HardwareBenchmarks.json).
/// Parsed once per process and kept in memory.
/// </summary>
internal static class EmbeddedBenchmarkLoader
{
    private const string ResourceName = "GalteNo.AppServices.Resources.HardwareBenchmarks.json";

    private static readonly object Lock = new();
    private static HardwareBenchmarkReference? _cached;

    public static HardwareBenchmarkReference Load()
    {
        if (_cached != null) return _cached;
        lock (Lock)
        {
            if (_cached != null) return _cached;

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found. Verify Resources\\HardwareBenchmarks.json is present and marked as EmbeddedResource in the .csproj.");
            var dto = JsonSerializer.Deserialize<EmbeddedBenchmarksDto>(stream)
                ?? throw new InvalidOperationException("Embedded hardware benchmark dataset deserialized to null.");

            // A missing or null array in the JSON yields an empty list rather than an error.
            var cpu = (dto.CpuModels ?? []).Select(ToHardwareItem).ToList();
            var gpu = (dto.GpuModels ?? []).Select(ToHardwareItem).ToList();
            _cached = new HardwareBenchmarkReference(cpu, gpu);
            return _cached;
        }
    }

    /// <summary>
    /// Only the model name and score are copied; a missing "model" key keeps the DTO's empty-string
    /// default.
    /// </summary>
    private static HardwareItem ToHardwareItem(EmbeddedBenchmarkEntryDto dto) => new()
    {
        Model = dto.Model,
        BenchmarkScore = dto.BenchmarkScore,
    };

    // DTOs matching the JSON shape ({"cpu_models":[{"model":"...","benchmark_score":N}, ...], "gpu_models":[...]}).
    private sealed class EmbeddedBenchmarksDto
    {
        [JsonPropertyName("cpu_models")]
        public List<EmbeddedBenchmarkEntryDto>? CpuModels { get; set; }

        [JsonPropertyName("gpu_models")]
        public List<EmbeddedBenchmarkEntryDto>? GpuModels { get; set; }
    }

    private sealed class EmbeddedBenchmarkEntryDto
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Bound to an int, so a fractional score in the JSON makes deserialization throw.
        /// </summary>
        [JsonPropertyName("benchmark_score")]
        public int BenchmarkScore { get; set; }
    }
}
