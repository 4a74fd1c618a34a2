/*
 * Feeds BlockSmoother.Update one frame at a time and reads what it returns. Null means nothing new
 * to show. A collection is the set of captions to show now, and it may be empty. All blocks share
 * one box, so only the text decides whether two frames hold the same caption.
 */
using GalteNo.TranslationAgent.Ocr;

namespace GalteNo.Tests.Agent;

public class BlockSmootherTests
{
    /// <summary>
    /// Only the text and the top vary between blocks. The other box numbers and the trailing 90 and
    /// 1 stay fixed.
    /// </summary>
    private static RecognizedTextBlock Block(string text, int top = 600) => new(text, 100, top, 500, top + 30, 90, 1);

    [Fact]
    public void A_caption_is_reported_on_its_second_sighting_and_not_again_while_unchanged()
    {
        var smoother = new BlockSmoother();

        Assert.Null(smoother.Update([Block("Where is the key?")]));
        Assert.Equal("Where is the key?", Assert.Single(smoother.Update([Block("Where is the key?")])!).Text);
        Assert.Null(smoother.Update([Block("Where is the key?")]));
    }

    [Fact]
    public void A_caption_survives_three_missed_frames_and_is_forgotten_on_the_fourth()
    {
        var smoother = new BlockSmoother();
        smoother.Update([Block("Where is the key?")]);
        smoother.Update([Block("Where is the key?")]);

        Assert.Null(smoother.Update([]));
        Assert.Null(smoother.Update([]));
        Assert.Null(smoother.Update([]));
        // On the fourth empty frame the caption is dropped. Update returns an empty collection
        // rather than null, so the removal is reported.
        Assert.Empty(smoother.Update([])!);
    }

    [Fact]
    public void A_confirmed_extension_retires_the_line_it_grew_from()
    {
        var smoother = new BlockSmoother();
        smoother.Update([Block("Nothing")]);
        smoother.Update([Block("Nothing")]);

        smoother.Update([Block("Nothing happened")]);
        // "Nothing happened" is confirmed on its second sighting and replaces "Nothing" rather
        // than showing beside it.
        var shown = smoother.Update([Block("Nothing happened")]);

        Assert.Equal("Nothing happened", Assert.Single(shown!).Text);
    }

    [Fact]
    public void Reset_reports_the_next_confirmed_caption_even_when_it_is_the_same()
    {
        var smoother = new BlockSmoother();
        smoother.Update([Block("Open the gate")]);
        smoother.Update([Block("Open the gate")]);

        // After Reset the same text again needs two sightings. It is then reported even though it
        // has not changed.
        smoother.Reset();
        smoother.Update([Block("Open the gate")]);

        Assert.NotNull(smoother.Update([Block("Open the gate")]));
    }
}
