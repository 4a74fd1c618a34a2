/*
 * Checks AgentOptions.Parse on argument arrays. The tests cover which mode the switches choose,
 * that switch values reach the right options, which inputs give InvalidArguments, and two derived
 * defaults: the keep floor and dual pass.
 */
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent;

namespace GalteNo.Tests.Agent;

public class AgentOptionsTests
{
    private static AgentOptions Parse(params string[] args) => AgentOptions.Parse(args).Value;

    [Theory]
    [InlineData(AgentMode.ShowHelp, "--check", "--help", "--bogus")]
    [InlineData(AgentMode.Preflight, "--check")]
    [InlineData(AgentMode.RecognizeImage, "--image", "a.png")]
    [InlineData(AgentMode.Overlay, "--image", "a.png", "--overlay")]
    [InlineData(AgentMode.Overlay, "--overlay", "--image", "a.png")]
    [InlineData(AgentMode.Capture, "--capture", "--overlay", "--select-region")]
    [InlineData(AgentMode.Capture, "--overlay", "--capture")]
    [InlineData(AgentMode.Compare, "--compare")]
    [InlineData(AgentMode.ProbeWindow, "--probe-window", "4242")]
    [InlineData(AgentMode.Translate, "--translate", "Hello")]
    [InlineData(AgentMode.PrepareGame, "--prepare-game")]
    [InlineData(AgentMode.Serve, "--serve")]
    public void Each_mode_switch_selects_its_mode(AgentMode mode, params string[] args) =>
        Assert.Equal(mode, Parse(args).Mode);

    [Fact]
    public void The_switches_of_a_mode_reach_its_options()
    {
        // The region in percent, 19,66,59,30, arrives as the fractions 0.19, 0.66, 0.59, 0.30. "
        // Gemini " is trimmed and matched ignoring case. --no-translate sets Translate to false.
        // The window id 77 becomes ContentId. --capture given twice still selects Capture.
        var capture = Parse("--overlay", "--capture", "--region", "19,66,59,30", "--ocr-engine", "RAPID", "--provider", " Gemini ",
            "--model", "m", "--text-align", "right", "--no-translate", "--probe-window", "77", "--capture");
        Assert.True(capture.ShowOverlay);
        Assert.Equal(new NormalizedCaptureRegion(0.19, 0.66, 0.59, 0.30), capture.Region);
        Assert.Equal((TranslationOcrEngine.Rapid, TranslationProviderKind.Gemini, "m"), (capture.OcrEngine, capture.Provider, capture.ProviderModel));
        Assert.Equal((TranslationTextAlignment.Right, false, 77), (capture.TextAlignment, capture.Translate, capture.ContentId));

        var image = Parse("--image", "a.png", "--overlay");
        Assert.Equal(("a.png", true), (image.ImagePath, image.ShowOverlay));
        Assert.Equal("Hello there", Parse("--translate", "Hello there", "--target", "deu").TextToTranslate);
    }

    /// <summary>
    /// A region needs exactly four numbers and must stay within 0 to 100. A region at 50 with width
    /// 51 ends past the edge, and a zero width is refused. --keep-confidence 80 fails here, while
    /// 78 passes in the keep-floor test.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--layout")]
    [InlineData("--bogus", "--check")]
    [InlineData("--image")]
    [InlineData("--translate", " ")]
    [InlineData("--probe-window", "0")]
    [InlineData("--check", "--region", "19,66,59")]
    [InlineData("--check", "--region", "50,50,51,10")]
    [InlineData("--check", "--region", "10,10,0,10")]
    [InlineData("--check", "--min-confidence", "101")]
    [InlineData("--check", "--min-interval-ms", "0")]
    [InlineData("--check", "--provider", "deepl")]
    [InlineData("--check", "--ocr-engine", "paddle")]
    [InlineData("--check", "--keep-confidence", "80")]
    [InlineData("--check", "--zoom", "0.4")]
    [InlineData("--check", "--local-radius", "1")]
    public void A_bad_or_missing_argument_fails_as_invalid(params string[] args) =>
        Assert.Equal(AgentOptions.InvalidArguments, AgentOptions.Parse(args).Error);

    /// <summary>
    /// 33.33 plus 66.67 is exactly 100 in decimal. After conversion to doubles the right edge may
    /// not come to exactly 1, so the edge check has to tolerate that.
    /// </summary>
    [Fact]
    public void A_region_ending_on_the_window_edge_survives_rounding() =>
        Assert.NotNull(Parse("--check", "--region", "33.33,0,66.67,100").Region);

    /// <summary>
    /// With no switches the keep floor is 65. Lowering the show floor to 50 pulls it down to 50,
    /// and an explicit 78 stays as given.
    /// </summary>
    [Theory]
    [InlineData(65, "--check")]
    [InlineData(50, "--check", "--min-confidence", "50")]
    [InlineData(78, "--check", "--keep-confidence", "78")]
    public void The_keep_floor_follows_a_lowered_show_floor_unless_given(double keep, params string[] args) =>
        Assert.Equal(keep, Parse(args).KeepConfidence);

    /// <summary>
    /// Dual pass is on by default and off when the rapid reader is chosen. --dual-pass or
    /// --no-dual-pass overrides either default, even when --dual-pass comes before --ocr-engine
    /// rapid.
    /// </summary>
    [Theory]
    [InlineData(true, "--check")]
    [InlineData(false, "--check", "--ocr-engine", "rapid")]
    [InlineData(true, "--check", "--dual-pass", "--ocr-engine", "rapid")]
    [InlineData(false, "--check", "--no-dual-pass")]
    public void Dual_pass_is_on_except_for_the_rapid_reader_unless_chosen(bool dualPass, params string[] args) =>
        Assert.Equal(dualPass, Parse(args).DualPass);
}
