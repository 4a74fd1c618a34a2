using GalteNo.AppServices;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class HardwareBenchmarkTests
{
    [Fact]
    public async Task A_typical_machine_and_requirement_line_get_scores_from_the_bundled_catalog()
    {
        await using var app = await AppHost.StartAsync();
        var matcher = app.Get<IHardwareBenchmarkMatcher>();

        // The machine as Windows names it, and the models the game page compares first from "Intel Core i5-4460 / AMD FX-6300, NVIDIA GeForce GTX 960 / AMD Radeon R9 280".
        var machine = (await matcher.MatchAsync("Intel(R) Core(TM) i5-4460  CPU @ 3.20GHz", "NVIDIA GeForce GTX 1060 6GB")).Value;
        var minimum = (await matcher.MatchAsync("Intel Core i5-4460", "NVIDIA GeForce GTX 960")).Value;

        Assert.Equal(("Intel Core i5-4460", "NVIDIA GeForce GTX 1060"), (machine.Cpu!.MatchedModel, machine.Gpu!.MatchedModel));
        Assert.Equal(machine.Cpu.BenchmarkScore, minimum.Cpu!.BenchmarkScore);
        Assert.True(machine.Gpu.BenchmarkScore > minimum.Gpu!.BenchmarkScore);

        // A model number that extends a shorter one in the catalog is another card: an RX 5700 is no RX 570.
        var longerNumber = (await matcher.MatchAsync(null, "AMD Radeon RX 5700")).Value;
        Assert.Equal("AMD Radeon RX 5700 XT", longerNumber.Gpu!.MatchedModel);
    }
}
