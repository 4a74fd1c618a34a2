/*
 * Holds minimum and recommended hardware tiers for a content item; every field is optional, and
 * CPU and GPU lists default to empty.
 */
namespace GalteNo.Domain.Content;

public sealed class ContentSystemRequirements
{
    public HardwareConfig? Minimum { get; init; }

    public HardwareConfig? Recommended { get; init; }
}

public sealed class HardwareConfig
{
    public string? Requirement { get; init; }

    public string? OperatingSystem { get; init; }

    /// <summary>
    /// A double, unlike the whole-number RAM and storage sizes, so fractional gigabytes fit.
    /// </summary>
    public double? VramGb { get; init; }

    public int? RamGb { get; init; }

    public int? StorageGb { get; init; }

    public string? DirectX { get; init; }

    public IReadOnlyList<HardwareItem> Cpus { get; init; } = [];

    public IReadOnlyList<HardwareItem> Gpus { get; init; } = [];
}

public sealed class HardwareItem
{
    public string? Model { get; init; }

    public int? BenchmarkScore { get; init; }
}
