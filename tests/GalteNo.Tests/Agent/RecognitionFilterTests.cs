/*
 * Drives RecognitionFilter with synthetic OCR passes and checks the verdict each pass gives. A
 * line is shown at a show floor and kept while reseen above a lower keep floor. Text clears after
 * repeated empty or failed passes. Lines need two sightings when the engine gives no confidence,
 * small moves are ignored, and weak words are pruned. The filter carries state from one Apply to
 * the next, so the order of passes in each test matters.
 */
using GalteNo.Common.Results;
using GalteNo.TranslationAgent;
using GalteNo.TranslationAgent.Ocr;

namespace GalteNo.Tests.Agent;

public class RecognitionFilterTests
{
    private static RecognizedTextBlock Block(string text, float confidence, int left = 100, int top = 600) =>
        new(text, left, top, left + 400, top + 30, confidence, 1);

    private static Result<OcrOutcome> Pass(params RecognizedTextBlock[] blocks) =>
        Result.Success(new OcrOutcome(string.Join(' ', blocks.Select(b => b.Text)), TimeSpan.Zero, blocks));

    private static RecognitionVerdict[] Verdicts(RecognitionFilter filter, params Result<OcrOutcome>[] passes) =>
        passes.Select(p => filter.Apply(p).Verdict).ToArray();

    [Fact]
    public void A_line_shows_at_the_show_floor_and_stays_while_it_is_reseen_above_the_keep_floor()
    {
        // The first argument is the show floor (78) and the second the keep floor (65).
        var filter = new RecognitionFilter(78, 65);

        // 77 is under the show floor and is held. 78 shows the line. 66 keeps it without a redraw,
        // and 64 gives no change either.
        Assert.Equal(
            [RecognitionVerdict.Hold, RecognitionVerdict.Updated, RecognitionVerdict.Hold, RecognitionVerdict.Hold],
            Verdicts(filter, Pass(Block("Where is the key?", 77)), Pass(Block("Where is the key?", 78)),
                Pass(Block("Where is the key?", 66)), Pass(Block("Where is the key?", 64))));
        // On another pass at 64 the block is listed as rejected.
        Assert.Single(filter.Apply(Pass(Block("Where is the key?", 64))).Rejected);
    }

    [Fact]
    public void Text_clears_on_the_third_empty_or_failed_pass()
    {
        var filter = new RecognitionFilter(78, 65);
        filter.Apply(Pass(Block("Where is the key?", 90)));

        // After the line is shown at 90, a failed pass counts like an empty one. The third miss in
        // a row clears the text, and a fourth miss has nothing left to clear.
        Assert.Equal(
            [RecognitionVerdict.Hold, RecognitionVerdict.Hold, RecognitionVerdict.Cleared, RecognitionVerdict.Hold],
            Verdicts(filter, Pass(), Result.Failure<OcrOutcome>(OcrErrors.EngineLoadFailed), Pass(), Pass()));
    }

    [Fact]
    public void Without_confidence_a_line_must_be_seen_on_two_passes()
    {
        // Every block reports confidence 0 here, so only the repeat sighting makes the line show.
        var filter = new RecognitionFilter(78, 65, engineReportsConfidence: false);

        Assert.Equal(
            [RecognitionVerdict.Hold, RecognitionVerdict.Updated],
            Verdicts(filter, Pass(Block("Open the gate", 0)), Pass(Block("Open the gate", 0))));
    }

    [Fact]
    public void A_line_that_moves_past_its_threshold_is_redrawn_and_a_jitter_is_not()
    {
        var filter = new RecognitionFilter(78, 65);
        filter.Apply(Pass(Block("Open the gate", 90)));

        // 30 px tall gives a threshold of max(4, 4.5 → 4) pixels.
        Assert.Equal(
            [RecognitionVerdict.Hold, RecognitionVerdict.Updated],
            Verdicts(filter, Pass(Block("Open the gate", 90, left: 103)), Pass(Block("Open the gate", 90, left: 108))));
    }

    [Fact]
    public void A_weak_word_is_dropped_from_its_line_while_a_key_prompt_is_spared()
    {
        var filter = new RecognitionFilter(78, 65);
        // Confidences are 95, 20, 10 and 92. "(Q)" is far below the floors but kept as a key
        // prompt, while "#~" is dropped.
        var words = new[]
        {
            new RecognizedWord("Hold", 100, 600, 160, 630, 95, 0),
            new RecognizedWord("(Q)", 170, 600, 210, 630, 20, 0),
            new RecognizedWord("#~", 220, 600, 250, 630, 10, 0),
            new RecognizedWord("inhaler", 260, 600, 360, 630, 92, 0),
        };

        // The block's own confidence of 90 clears the show floor, so the pruned text appears at
        // once.
        var shown = filter.Apply(Pass(new RecognizedTextBlock("Hold (Q) #~ inhaler", 100, 600, 360, 630, 90, 1) { Words = words }));

        Assert.Equal(RecognitionVerdict.Updated, shown.Verdict);
        Assert.Equal("Hold (Q) inhaler", shown.Text);
    }
}
