using GalteNo.Domain.Translation;

namespace GalteNo.Tests.Domain;

public class CaptureAreaSuggestionTests
{
    private static FoundText Text(double left, double top, double width, double height, int characters = 20, double? confidence = 90) =>
        new(new NormalizedCaptureRegion(left, top, width, height), characters, confidence);

    [Fact]
    public void Suggest_picks_the_stacked_lines_low_in_the_middle()
    {
        var region = SubtitleAreaSuggester.Suggest([
            Text(0.32, 0.85, 0.36, 0.04),   // second subtitle line, listed first
            Text(0.02, 0.02, 0.20, 0.03, characters: 30),   // HUD text at the top left
            Text(0.30, 0.80, 0.40, 0.04),   // first subtitle line
            Text(0.80, 0.84, 0.15, 0.04),   // UI beside the subtitle, not below it
        ]);

        Assert.NotNull(region);
        Assert.Equal(0.288, region.Left, 6);
        Assert.Equal(0.788, region.Top, 6);
        Assert.Equal(0.424, region.Width, 6);
        Assert.Equal(0.114, region.Height, 6);
    }

    [Theory]
    [InlineData(3, 90.0, 0.4, 0.04)]   // too few characters
    [InlineData(20, 34.0, 0.4, 0.04)]  // too unsure
    [InlineData(20, 90.0, 0.03, 0.04)] // too narrow
    [InlineData(20, 90.0, 0.4, 0.007)] // too thin
    [InlineData(20, 90.0, 0.4, 0.26)]  // too tall
    public void Suggest_ignores_fragments(int characters, double confidence, double width, double height) =>
        Assert.Null(SubtitleAreaSuggester.Suggest([Text(0.3, 0.6, width, height, characters, confidence)]));
}
