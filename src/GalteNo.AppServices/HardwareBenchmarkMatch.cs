/*
 * Holds an optional matched hardware model name and an optional benchmark score for it.
 */
namespace GalteNo.AppServices;

public sealed class HardwareBenchmarkMatch
{
    public string? MatchedModel { get; init; }

    public int? BenchmarkScore { get; init; }
}
