namespace GalteNo.Api.Dto;

/// <summary><c>{ cpus: [{ model, benchmarkScore }], gpus: [...] }</c> from <c>api/hardware-benchmarks</c>.</summary>
internal sealed class HardwareBenchmarksResponseDto
{
    public List<HardwareBenchmarkEntryDto>? Cpus { get; init; }

    public List<HardwareBenchmarkEntryDto>? Gpus { get; init; }
}

internal sealed class HardwareBenchmarkEntryDto
{
    public string? Model { get; init; }

    public int? BenchmarkScore { get; init; }
}
