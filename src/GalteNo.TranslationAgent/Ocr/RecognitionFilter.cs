using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Decides which OCR lines may be translated, which are only held, and which flicker is filtered out.
/// It is the only piece of state that carries information between OCR passes, so an unchanged subtitle
/// is not re-translated and re-displayed on every pass.
/// </summary>
public sealed class RecognitionFilter
{
    /// <summary>How many consecutive empty passes are ignored before the held text is discarded. Kept low: a long hold is indistinguishable from lag.</summary>
    public const int EmptyPassesBeforeClearing = 3;

    /// <summary>A line that moved by less than this many pixels still counts as the same subtitle.</summary>
    public const int PositionTolerancePx = 4;

    /// <summary>
    /// The part of a line's own height by which it may move before it is treated as new. A fixed pixel
    /// distance is no distance at all between two different games, where the same line of text is
    /// anywhere from a handful of pixels to over a hundred pixels tall.
    /// </summary>
    public const double PositionToleranceFraction = 0.15;

    /// <summary>How far a genuinely new piece of text must improve on what is already displayed before it replaces it.</summary>
    public const double UpgradeConfidenceMargin = 5.0;

    /// <summary>A word counts as substantial once it has this many letters in a row. Exposed for the specification, which has to measure itself against the same definition.</summary>
    public const int SubstantialWordLetters = 4;

    /// <summary>Shortest text that may stand in for a whole subtitle. Exposed for the specification.</summary>
    public const int MinContainmentLength = 4;

    /// <summary>Shortest text that is compared with another at all.</summary>
    public const int MinComparableLength = 4;

    /// <summary>Sightings a line needs when the engine reports no usable confidence.</summary>
    public const int DefaultCorroborationPasses = 2;

    /// <summary>Passes a candidate may go unseen before it is forgotten.</summary>
    public const int CorroborationWindow = 3;

    /// <summary>Two lines on the same visual line must show this close to the same vertical centre.</summary>
    private const double SameLineCentreTolerance = 0.25;

    /// <summary>The largest gap allowed between two runs that form one visual line, in multiples of their own height.</summary>
    private const double SameLineGapFactor = 4.0;

    /// <summary>
    /// No visual line may be built from more than two runs. A visual line on a screen really is one or two
    /// subtitles, never several, and an open-ended bridge across a whole screen joins unrelated regions.
    /// </summary>
    private const int MaxPiecesPerLine = 2;

    /// <summary>
    /// The ceiling on a visual line's width for each unit of its height. A subtitle is text laid out
    /// horizontally, never a shaft dozens of times taller than it is wide.
    /// </summary>
    private const double MaxLineAspectRatio = 45.0;

    /// <summary>A run is only split when its internal gap is more than twice a neighbouring letter's height, so word spacing is never taken as a separate line.</summary>
    public const double GapSplitFactor = 2.0;

    /// <summary>Longest text that can be a key prompt rather than a caption word.</summary>
    public const int KeyPromptMaxLength = 8;

    /// <summary>Runs of at most this many words take their confidence from their best substantial word rather than from the average.</summary>
    public const int ShortBlockWords = 3;


    /// <summary>Characters that belong in real caption text, so their presence says nothing about reliability.</summary>
    private const string OrdinaryPunctuation = ".,'\"!?-:;()[]/&%";

    /// <summary>An odd character ratio above this marks a block as garbage rather than slightly noisy text.</summary>
    private const double MaxOddCharacterRatio = 0.02;

    private readonly object _stateLock = new();

    private readonly double _minConfidence;
    private readonly double _keepConfidence;
    private readonly double _wordMinConfidence;
    private readonly double _minWordCoverage;
    private readonly bool _engineReportsConfidence;
    private readonly int _corroborationPasses;

    /// <summary>Distance a held line must move before it counts as a different subtitle. Derived from the line itself, so it holds for any resolution and any game.</summary>
    private static int MoveThreshold(RecognizedTextBlock block)
    {
        return Math.Max(PositionTolerancePx, (int)Math.Round(block.Height * PositionToleranceFraction));
    }
    /// <summary>
    /// Lines that have been predicted but are not yet proven. A new line has to survive the passes below
    /// before OCR's own belief about its words is thrown away for it, because a wrong correction is then
    /// what gets displayed every pass until something else happens to change.
    /// </summary>
    private readonly List<Candidate> _candidates = new();
    private string? _lastTextKey;
    private List<RecognizedTextBlock> _lastBlocks = new();

    /// <summary>The texts of the lines currently on screen.</summary>
    private HashSet<string> _shownTexts = new(StringComparer.Ordinal);
    private int _emptyPasses;
    private int _passIndex;

    /// <param name="minConfidence">Confidence below which a line is not translated at all.</param>
    /// <param name="keepConfidence">Confidence a line that is already on screen needs in order to stay.</param>
    /// <param name="wordMinConfidence">Per-word confidence below which a word is dropped, when the engine reports confidence.</param>
    /// <param name="minWordCoverage">Share of a line's width that must be readable text. Exposed for tuning, not for day-to-day use.</param>
    /// <param name="sameTextSimilarity">How close two recognitions must be to count as the same line seen twice. Exposed for tuning only.</param>
    /// <param name="engineReportsConfidence">
    /// Whether the OCR engine genuinely reports how certain it is about a line. When it does, no extra
    /// corroboration is needed. When it does not, every confidence this stage looks at is the same
    /// constant, so a misread line is indistinguishable from a real one and only seeing it more than
    /// once can tell the two apart.
    /// </param>
    /// <param name="corroborationPasses">
    /// How many seeings a line must have before it is believed. Zero chooses a sensible default for
    /// <paramref name="engineReportsConfidence"/>. Exposed so the specification can drive each regime
    /// explicitly instead of inheriting whatever this machine happens to detect.
    /// </param>
    public RecognitionFilter(double minConfidence, double keepConfidence, double wordMinConfidence = TranslationSettings.DefaultWordMinConfidence, double minWordCoverage = TranslationSettings.DefaultMinWordCoverage, double sameTextSimilarity = TranslationSettings.DefaultSameTextSimilarity, bool engineReportsConfidence = true, int corroborationPasses = 0)
    {
        _engineReportsConfidence = engineReportsConfidence;

        // An explicit positive count always wins. Otherwise one sighting is enough when the engine
        // reports confidence, and DefaultCorroborationPasses (2) are needed when it does not.
        _corroborationPasses = corroborationPasses > 0 ? corroborationPasses : engineReportsConfidence ? 1 : DefaultCorroborationPasses;

        _minConfidence = minConfidence;
        _wordMinConfidence = wordMinConfidence;
        _minWordCoverage = minWordCoverage;
        _sameTextSimilarity = sameTextSimilarity;

        // Keep can never demand more confidence than Min, otherwise a line that is already shown
        // would be dropped the moment it is seen again.
        _keepConfidence = Math.Min(keepConfidence, minConfidence);
    }

    /// <summary>Confidence below which a line is neither translated nor displayed.</summary>
    public double MinConfidence => _minConfidence;

    /// <summary>Confidence a line that is already on screen needs in order to stay. Never more than <see cref="MinConfidence"/>.</summary>
    public double KeepConfidence => _keepConfidence;

    /// <summary>Per-word confidence below which a word is dropped, when the engine reports confidence.</summary>
    public double WordMinConfidence => _wordMinConfidence;

    /// <summary>Share of a line's width that must be readable text.</summary>
    public double MinWordCoverage => _minWordCoverage;

    /// <summary>How close two recognitions must be to count as the same line seen twice.</summary>
    public double SameTextSimilarity => _sameTextSimilarity;

    /// <summary>
    /// Whether this filter trusts the confidence the OCR engine reports. When it does not, no line or
    /// word is dropped for its confidence, and every new line has to be corroborated across passes.
    /// </summary>
    public bool EngineReportsConfidence => _engineReportsConfidence;

    /// <summary>
    /// How many sightings a line needs before it is believed. The sightings need not be consecutive;
    /// a candidate is only forgotten once it has gone unseen for more than <see cref="CorroborationWindow"/> passes.
    /// </summary>
    public int CorroborationPasses => _corroborationPasses;

    /// <summary>Applies the filter to one OCR pass and returns what should happen with it.</summary>
    public FilteredRecognition Apply(Result<OcrOutcome> outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        lock (_stateLock)
        {
            return ApplyCore(outcome);
        }
    }

    private FilteredRecognition ApplyCore(Result<OcrOutcome> outcome)
    {
        // The pass counter advances before anything else, failed and empty passes included, so
        // candidates age by wall-clock passes and not only by passes that produced text.
        _passIndex++;
        ForgetStaleCandidates();

        if (outcome.IsFailure)
        {
            // A failed pass is handled exactly like an empty one, so it counts towards
            // EmptyPassesBeforeClearing.
            return Nothing(confidenceAvailable: false);
        }

        var result = outcome.Value;

        // Text without position cannot be filtered or checked for movement. It keeps the previous
        // behaviour and is treated as one block so the rest of the pipeline still works.
        if (!result.HasLayout)
        {
            var single = Normalize(result.Text);
            // Without layout the key and the display text are the same string and no blocks are
            // accepted. Decide then records the text itself as the shown line, and HasMoved
            // compares two empty lists, so only a text change counts as new.
            return single.Length == 0 ? Nothing(confidenceAvailable: false) : Decide(single, single, new List<RecognizedTextBlock>(), Array.Empty<RecognizedTextBlock>(), confidenceAvailable: false);
        }

        var confident = new List<RecognizedTextBlock>(result.Blocks.Count);
        var rejected = new List<RecognizedTextBlock>();
        var passage = new List<RecognizedTextBlock>(result.Blocks.Count);

        foreach (var block in result.Blocks)
        {
            var normalized = Normalize(block.Text);
            if (normalized.Length == 0)
            {
                continue;
            }

            // A block that walked away from the text it came from is split back into the phrases it
            // actually read. Either part may still be too weak to show on its own, in which case it
            // is recorded as rejected rather than talked about as a second subtitle.
            var pieces = ExtractRuns(block, normalized);
            if (pieces.Count == 0)
            {
                // A rejected block keeps its original geometry and confidence; only its text is
                // normalised.
                rejected.Add(block with { Text = normalized });
                continue;
            }
            passage.AddRange(pieces);
        }

        // PaddleOCR's detector sporadically fragments one subtitle into tall, nearly vertical shafts
        // that follow the shape of a letter. Recognising such a shaft can walk back to any sentence
        // elsewhere on the screen, so pieces that share a visual line are put back together first and
        // only the joined line is ever judged.
        foreach (var line in MergeSameLineBlocks(passage))
        {
            // A line already on screen only loses to one clearly better. A rescan that merely rereads
            // the same words slightly differently is OCR multiplying noise, and letting it through is
            // what caused the same text to reappear one letter at a time with no change to report.
            var stabilised = Stabilise(line);

            // A line already on screen is judged by how clearly it is RESEEN, not by one pass's score.
            // A recognition whose score has fallen is then left where it is rather than rewritten:
            // switching it to a higher-passing extension of the same words is exactly the always-
            // longer-sub behaviour this filter exists to prevent.
            var threshold = _shownTexts.Contains(stabilised.Text) ? KeepConfidence : MinConfidence;
            // When the engine reports no usable confidence, every score is the same constant, so
            // no line is dropped here and corroboration alone decides.
            if (EngineReportsConfidence && stabilised.Confidence < threshold)
            {
                rejected.Add(stabilised);
                continue;
            }

            // A line whose recognition was worked out from OCR's own assumption about a corrupted word
            // is not yet believed, and is shown nothing until it has been seen in agreement across
            // consecutive passes. This is what stops a plausible word standing in for a genuinely
            // different one — that has no number it produces that can be filtered.
            var corroborated = Corroborate(stabilised);
            if (corroborated is null)
            {
                rejected.Add(stabilised);
                continue;
            }

            confident.Add(corroborated);
        }

        if (confident.Count == 0)
        {
            return Nothing(EngineReportsConfidence, rejected);
        }

        // The key joins lines with the unit separator U+001F while the display text joins them
        // with spaces. Splitting the same words differently across lines therefore changes the key
        // even when the display text is identical.
        return Decide(BuildTextKey(confident), string.Join(' ', confident.Select(block => block.Text)), confident, rejected, EngineReportsConfidence);
    }

    /// <summary>
    /// Puts back together pieces that are on the same visual line. Joining is only allowed between
    /// horizontal neighbours of the same line, joined in reading order, and only ever for text this
    /// stage has already decided is worth joining — so two unrelated speech balloons on the same row
    /// are never fused across the gap between them, and a piece that belongs on another row stays out.
    /// </summary>
    private static List<RecognizedTextBlock> MergeSameLineBlocks(List<RecognizedTextBlock> blocks)
    {
        if (blocks.Count < 2)
        {
            return blocks.ToList();
        }

        // Seeds are taken topmost first, then leftmost, so each visual line grows outward from its
        // upper-left piece.
        var remaining = blocks.OrderBy(block => block.Top).ThenBy(block => block.Left).ToList();
        var merged = new List<RecognizedTextBlock>(remaining.Count);

        while (remaining.Count > 0)
        {
            var line = new List<RecognizedTextBlock> { remaining[0] };
            remaining.RemoveAt(0);

            // Pick up every piece adjacent to anything already on this line. Repeated because picking
            // one up can bring another piece into reach, and order does not matter once confirmed.
            bool grew;
            do
            {
                grew = false;
                // The loop walks backwards so RemoveAt never shifts an index that is still to be
                // visited.
                for (var index = remaining.Count - 1; index >= 0; index--)
                {
                    // A visual line is at most two text pieces. What the cap stops is a chain of short,
                    // unrelated balloons being strung together into a fake sentence that exists nowhere
                    // on the screen.
                    if (line.Count >= MaxPiecesPerLine)
                    {
                        continue;
                    }

                    if (BelongsToLine(line, remaining[index]) && StaysWithinAspect(line, remaining[index]))
                    {
                        line.Add(remaining[index]);
                        remaining.RemoveAt(index);
                        grew = true;
                    }
                }
            } while (grew);

            // A piece that found no partner is passed through untouched, keeping its own
            // confidence and words.
            merged.Add(line.Count == 1 ? line[0] : Join(line));
        }

        return merged;
    }

    /// <summary>
    /// False when the union of everything on a candidate line would be dozens of times wider than it is
    /// tall. A block mended up from the pieces of a long word is legitimately as flat as it is long, so
    /// it passes; a vertical shaft that reached back over a sentence on the other side of the screen
    /// does not.
    /// </summary>
    private static bool StaysWithinAspect(List<RecognizedTextBlock> line, RecognizedTextBlock candidate)
    {
        var left = Math.Min(line.Min(member => member.Left), candidate.Left);
        var right = Math.Max(line.Max(member => member.Right), candidate.Right);
        // The height is at least 1 so a degenerate zero-height piece still gives a finite limit.
        // Example: a line 20 px tall may span at most 900 px.
        var height = Math.Max(1, Math.Max(line.Max(member => member.Height), candidate.Height));

        return (right - left) <= height * MaxLineAspectRatio;
    }

    private static bool BelongsToLine(List<RecognizedTextBlock> line, RecognizedTextBlock candidate)
    {
        foreach (var member in line)
        {
            // Two pieces of one line may differ in height, an ascender next to a descender, but not by
            // more than double, and a real subtitle's baseline never swings far over a single line.
            var smaller = Math.Min(member.Height, candidate.Height);
            var larger = Math.Max(member.Height, candidate.Height);
            // Any member may vouch for the candidate, so a failure against one member only skips
            // to the next. A zero or negative height can never match.
            if (smaller <= 0 || larger > smaller * 2)
            {
                continue;
            }

            // This compares vertical centres. Example: with the smaller height at 20 px, the
            // centres may differ by at most 5 px.
            var verticalOffset = Math.Abs((member.Top + member.Bottom) / 2.0 - (candidate.Top + candidate.Bottom) / 2.0);
            if (verticalOffset > smaller * SameLineCentreTolerance)
            {
                continue;
            }

            // When the two pieces overlap horizontally the gap comes out negative, so they always
            // pass this test. Example: a 20 px piece allows a gap of up to 80 px.
            var horizontalGap = candidate.Left >= member.Right
                ? candidate.Left - member.Right
                : member.Left - candidate.Right;
            if (horizontalGap <= smaller * SameLineGapFactor)
            {
                return true;
            }
        }

        return false;
    }

    private static RecognizedTextBlock Join(List<RecognizedTextBlock> line)
    {
        // The joined block inherits confidence and every other unlisted field from its leftmost
        // piece. Words are re-sorted by Left across all pieces.
        var reading = line.OrderBy(block => block.Left).ToList();
        var words = reading.SelectMany(block => block.Words).OrderBy(word => word.Left).ToList();

        return reading[0] with
        {
            Text = Normalize(string.Join(' ', reading.Select(block => block.Text))),
            Left = reading.Min(block => block.Left),
            Top = reading.Min(block => block.Top),
            Right = reading.Max(block => block.Right),
            Bottom = reading.Max(block => block.Bottom),
            LineCount = 1,
            Words = words
        };
    }

    /// <summary>
    /// Breaks a block that may actually be two subtitles back apart. PaddleOCR also reads the faint text
    /// behind an opaque textbox, and the boundary of a block occasionally walks across the box edge onto
    /// the sentence behind it. Only gaps well wider than a word are used as a boundary, so natural word
    /// spacing is never mistaken for two subtitles.
    /// </summary>
    private List<RecognizedTextBlock> ExtractRuns(RecognizedTextBlock block, string normalizedText)
    {
        // Without word geometry there is nothing to be drifting from, and the whole line is believed
        // as one piece. The confidence that was reported for it is the only evidence there is that it
        // is real.
        if (block.Words.Count == 0)
        {
            // With no word geometry the block's own reported confidence stands unchanged.
            return new List<RecognizedTextBlock> { block with { Text = normalizedText } };
        }

        // Candidate pieces are kept as position runs rather than whole rows, so a word slightly above
        // or below its own baseline is not treated as a separate line.
        var normalized = new List<RecognizedWord>(block.Words.Count);
        foreach (var word in block.Words)
        {
            if (string.IsNullOrWhiteSpace(word.Text))
            {
                continue;
            }
            // Key prompts are spared the per-word confidence drop here, so a weakly read "(B)"
            // still sits inside its run.
            if (_engineReportsConfidence && word.Confidence < _wordMinConfidence && !IsKeyPrompt(word))
            {
                continue;
            }
            normalized.Add(word);
        }

        if (normalized.Count == 0)
        {
            return new List<RecognizedTextBlock>();
        }

        var runs = new List<List<RecognizedWord>>();
        var keep = normalized.ToHashSet();
        // Gaps are measured over every word, including the ones dropped above, so a removed word
        // still separates its neighbours. Only kept words go into a run.
        foreach (var lineGroup in block.Words.GroupBy(w => w.LineIndex).OrderBy(g => g.Key))
        {
            var letters = lineGroup.OrderBy(w => w.Left).ToList();
            var current = new List<RecognizedWord>();
            for (var i = 0; i < letters.Count; i++)
            {
                if (i > 0)
                {
                    var gap = letters[i].Left - letters[i - 1].Right;
                    // The taller of the two neighbours sets the scale, at least 1 px. Example: 10
                    // px letters split only on a gap over 20 px.
                    var letterHeight = Math.Max(1, Math.Max(letters[i].Bottom - letters[i].Top, letters[i - 1].Bottom - letters[i - 1].Top));
                    // A split is only made once the current run holds something, so dropped words
                    // at the start of a row never produce an empty run.
                    if (gap > letterHeight * GapSplitFactor && current.Count > 0)
                    {
                        runs.Add(current);
                        current = new List<RecognizedWord>();
                    }
                }
                if (keep.Contains(letters[i]))
                {
                    current.Add(letters[i]);
                }
            }
            if (current.Count > 0)
            {
                runs.Add(current);
            }
        }

        runs.RemoveAll(r => r.Count == 0);

        // The boundaries above are measured along a single detector row, so a line whose detector band
        // is not perfectly level can be broken into runs stacked just above one another. Put those
        // back together.
        runs = MergeStackedRuns(runs);

        var pieces = new List<RecognizedTextBlock>(runs.Count);
        foreach (var run in runs)
        {
            // This second filter also removes key prompts below the word threshold. They stay in
            // the text built from the run but take no part in the confidence.
            var kept = _engineReportsConfidence ? run.Where(word => word.Confidence >= _wordMinConfidence).ToList() : run;
            if (kept.Count == 0)
            {
                continue;
            }

            // A piece on its own must contain real text, not just noise a letter over. An engine that
            // reports no per-word differences cannot tell the two apart, so there the check is skipped.
            if (_engineReportsConfidence && !kept.Any(IsAnchor))
            {
                continue;
            }

            var text = Normalize(string.Join(' ', run.Select(word => word.Text)));
            if (text.Length == 0 || HasImplausibleCharacters(text))
            {
                continue;
            }

            var substantial = kept.Where(IsSubstantial).ToList();

            // A short all-caps alert is a firm read on only one or two words, so a single weak one
            // would drag its whole average below the line even though OCR rated the words it did keep
            // highly.
            var confidence = kept.Count <= ShortBlockWords && substantial.Count > 0
                ? substantial.Max(word => word.Confidence)
                : kept.Average(word => word.Confidence);

            pieces.Add(block with
            {
                Text = text,
                Left = run.Min(word => word.Left),
                Top = run.Min(word => word.Top),
                Right = run.Max(word => word.Right),
                Bottom = run.Max(word => word.Bottom),
                Confidence = confidence,
                LineCount = run.Select(word => word.LineIndex).Distinct().Count(),
                Words = run
            });
        }

        return pieces;
    }

    /// <summary>
    /// Joins runs that belong to one line back together. A line whose detector band runs slightly
    /// diagonally can be split into runs whose letters sit a little above or below one another.
    /// Runs are only joined when they are genuinely on one line: enough horizontal overlap and a
    /// vertical separation no larger than a letter, so two unrelated runs are not joined.
    /// </summary>
    private static List<List<RecognizedWord>> MergeStackedRuns(List<List<RecognizedWord>> runs)
    {
        var merged = new List<List<RecognizedWord>>();
        // Runs are visited top first, and each joins the first earlier group it sits below.
        // run.ToList() copies it, so AddRange never mutates the caller's lists.
        foreach (var run in runs.OrderBy(r => r.Min(w => w.Top)).ThenBy(r => r.Min(w => w.Left)))
        {
            var placed = false;
            foreach (var existing in merged)
            {
                if (!SitsDirectlyBelow(existing, run))
                {
                    continue;
                }

                existing.AddRange(run);
                placed = true;
                break;
            }

            if (!placed)
            {
                merged.Add(run.ToList());
            }
        }

        return merged;
    }

    /// <summary>True when <paramref name="below"/> really is the same line as <paramref name="above"/>, shifted vertically rather than split laterally.</summary>
    private static bool SitsDirectlyBelow(List<RecognizedWord> above, List<RecognizedWord> below)
    {
        var aboveLeft = above.Min(w => w.Left);
        var aboveRight = above.Max(w => w.Right);
        var belowLeft = below.Min(w => w.Left);
        var belowRight = below.Max(w => w.Right);

        // Require substantial horizontal overlap, so runs that merely share a column of words far
        // apart are not fused just because each letter is small.
        var overlap = Math.Min(aboveRight, belowRight) - Math.Max(aboveLeft, belowLeft);
        var narrower = Math.Min(aboveRight - aboveLeft, belowRight - belowLeft);
        // The overlap must be at least half the narrower run's width. Example: a narrower run 100
        // px wide needs 50 px of overlap.
        if (narrower <= 0 || overlap * 2 < narrower)
        {
            return false;
        }

        // The vertical gap may be negative — detector bands of adjacent lines can overlap by a letter
        // or two — but only up to the size of a letter, so a lower line still stays apart.
        var verticalGap = below.Min(w => w.Top) - above.Max(w => w.Bottom);
        var letterHeight = Math.Max(1, above.Max(w => w.Bottom - w.Top));
        // The gap is measured against the tallest word of the upper run and may lie anywhere from
        // minus one letter height to plus one.
        return verticalGap >= -letterHeight && verticalGap <= letterHeight;
    }

    /// <summary>True for a short standalone word in brackets, such as "(M)", "(B)" or "(RS)" — the on-screen prompt telling the player which key to press to continue.</summary>
    private static bool IsKeyPrompt(RecognizedWord word)
    {
        // Only words of at most KeyPromptMaxLength characters that contain a bracket qualify.
        if (word.Text.Length > KeyPromptMaxLength || word.Text.IndexOfAny(new[] { '(', ')', '[', ']', '<', '>' }) < 0)
        {
            return false;
        }

        // A bracket alone, as in "()", is not a prompt.
        return word.Text.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// True when more than a small share of the text is odd characters rather than letters, digits and
    /// ordinary punctuation. A single odd character inside an otherwise genuine subtitle must not
    /// disqualify it, so only the ratio of odd characters counts.
    /// </summary>
    private static bool HasImplausibleCharacters(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        var odd = 0;
        foreach (var ch in text)
        {
            if (!char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch) && !OrdinaryPunctuation.Contains(ch))
            {
                odd++;
            }
        }

        // The ratio must strictly exceed 0.02. Example: 1 odd character in 50 gives exactly 0.02
        // and passes, while 2 in 50 is rejected.
        return (double)odd / text.Length > MaxOddCharacterRatio;
    }

    /// <summary>
    /// True when a word holds at least <see cref="SubstantialWordLetters"/> letters in a row, which is
    /// what makes it worth trusting.
    /// </summary>
    private static bool IsSubstantial(RecognizedWord word)
    {
        return LongestLetterRun(word.Text) >= SubstantialWordLetters;
    }

    /// <summary>
    /// A word that is both confident enough and substantial enough to trust on its own. Used before
    /// trusting anything behind it, because OCR here does not always join words up: each tall letter of
    /// a genuine caption can arrive as its own piece, so the words OCR honestly kept are scattered among
    /// the garbage rather than forming one line of their own.
    /// </summary>
    private bool IsAnchor(RecognizedWord word)
    {
        return IsSubstantial(word) && word.Confidence >= _minConfidence;
    }

    /// <summary>
    /// Longest run of consecutive letters. A genuine subtitle word reads with at least this many letters
    /// together, while the garbage that shares its line rarely does, so it tells a real word apart from
    /// one that was put together out of shapes.
    /// </summary>
    private static int LongestLetterRun(string text)
    {
        var best = 0;
        var run = 0;
        foreach (var ch in text)
        {
            // Digits and punctuation break the run, so "ab12cd" scores 2.
            run = char.IsLetter(ch) ? run + 1 : 0;
            best = Math.Max(best, run);
        }

        return best;
    }

    /// <summary>
    /// Keeps a line that is already on screen unless the new reading is clearly better and genuinely
    /// longer. A plain rescan of the same subtitle only ever rewords it, and rewording it is how one
    /// unchanged line turned into a stream of near-identical entries.
    /// </summary>
    private RecognizedTextBlock Stabilise(RecognizedTextBlock block)
    {
        // Only the first held line that matches is considered; the loop returns on it.
        foreach (var held in _lastBlocks)
        {
            if (!IsSameText(held.Text, block.Text))
            {
                continue;
            }

            // Both conditions are required. A higher score on the same length, or a longer reading
            // with under 5 points of gain, does not replace the held line.
            var clearlyBetter = block.Confidence >= held.Confidence + UpgradeConfidenceMargin;
            var genuinelyNew = block.Text.Length > held.Text.Length;
            if (clearlyBetter && genuinelyNew)
            {
                return block;
            }

            // Nothing worth changing and nowhere meaningfully different: keep exactly what was read
            // before, so the caption does not re-typeset one or two pixels off where it already sat.
            // A move smaller than the line's own threshold is within the detector's margin of error,
            // so it reads as the same line being rebuilt rather than a second one.
            if (Math.Max(Math.Abs(block.Left - held.Left), Math.Abs(block.Top - held.Top)) < MoveThreshold(held))
            {
                // Text and position stay as they were shown; everything else is taken from the new
                // reading.
                // The new block is copied first so its confidence and words come from this pass.
                // Text and all four edges are then taken from the held line.
                return block with
                {
                    Text = held.Text,
                    Left = held.Left,
                    Top = held.Top,
                    Right = held.Right,
                    Bottom = held.Bottom,
                };
            }

            // The line moved beyond its threshold, so the new reading is used as it stands.
            return block;
        }

        return block;
    }

    /// <summary>
    /// Decides whether a recognition may be believed, seen across several passes rather than taken
    /// from one of them. Returns null while the reading is still only predicted, and leaves the line
    /// unshown for those passes.
    ///
    /// A line that was corrected from what OCR assumed about a corrupted word must establish itself
    /// before that guess is trusted. A line whose recognition is poor is the same thing by another
    /// name. Neither can be told apart from one number, so both wait.
    /// </summary>
    private RecognizedTextBlock? Corroborate(RecognizedTextBlock block)
    {
        // Already on screen: this is the same line being reported again, not a new one.
        if (_shownTexts.Contains(block.Text))
        {
            return block;
        }

        // One seeing is already the requirement, so there is nothing to wait for: seeing it again adds
        // no information and would only stand the very same recognition up against itself.
        if (CorroborationPasses <= 1)
        {
            return block;
        }

        // A reading attaches to the first candidate it counts as the same text as, using the same
        // loose test as Stabilise.
        var existing = _candidates.FindIndex(candidate => IsSameText(candidate.Text, block.Text));
        if (existing < 0)
        {
            _candidates.Add(new Candidate(block.Text, 1, _passIndex, block.Left, block.Top, block.Right, block.Bottom));
            // A first sighting counts as one of the required passes, but the line is still
            // withheld.
            return null;
        }

        var previous = _candidates[existing];

        // The same line can arrive more than once in a single pass. Counting that as two passes would
        // let a single frame corroborate itself.
        if (previous.LastPass == _passIndex)
        {
            // A duplicate in the same pass neither counts as a sighting nor refreshes the
            // candidate.
            return null;
        }

        // The longer wording survives, and with it the furthest any word reaches, so the line carries
        // whatever its latest sighting saw beyond an earlier one.
        var text = block.Text.Length > previous.Text.Length ? block.Text : previous.Text;
        var updated = new Candidate(
            text,
            previous.Sightings + 1,
            _passIndex,
            Math.Min(previous.Left, block.Left),
            Math.Min(previous.Top, block.Top),
            Math.Max(previous.Right, block.Right),
            Math.Max(previous.Bottom, block.Bottom));
        _candidates[existing] = updated;

        if (updated.Sightings < CorroborationPasses)
        {
            return null;
        }

        // A proven candidate is removed. Its text, merged bounds and this pass's confidence go out
        // as the accepted block.
        _candidates.RemoveAt(existing);
        return block with { Text = updated.Text, Left = updated.Left, Top = updated.Top, Right = updated.Right, Bottom = updated.Bottom };
    }

    /// <summary>
    /// Drops candidates that have not been seen for longer than the corroboration window. A reading
    /// that stopped appearing is no longer the line being corrected, and keeping it would let a much
    /// later sighting of an unrelated line back it up.
    /// </summary>
    private void ForgetStaleCandidates()
    {
        // An empty list needs no bookkeeping at all, and this runs at the start of every pass.
        if (_candidates.Count == 0)
        {
            return;
        }

        // Example: with a window of 3, a candidate last seen in pass 5 survives through pass 8 and
        // is dropped at pass 9.
        _candidates.RemoveAll(candidate => _passIndex - candidate.LastPass > CorroborationWindow);
    }

    /// <summary>Clears all retained state, for example when capture stops or the relevant window disappears.</summary>
    public void Reset()
    {
        lock (_stateLock)
        {
            _lastTextKey = null;
            _lastBlocks = new List<RecognizedTextBlock>();
            _shownTexts.Clear();
            _emptyPasses = 0;
            _candidates.Clear();
            // The pass counter restarts together with the candidates, so no surviving LastPass can
            // compare against it.
            _passIndex = 0;
        }
    }

    /// <summary>Floor on how close two recognitions must be before one is treated as a re-reading of the other, however similar the lines are in length.</summary>
    private readonly double _sameTextSimilarity;

    /// <summary>
    /// Two recognitions count as the same line when one is part of the other, or when they are close
    /// enough to be the same line. The part-of test matters because a longer reading of a subtitle
    /// already on screen must not replace it.
    /// </summary>
    private bool IsSameText(string held, string candidate)
    {
        if (string.Equals(held, candidate, StringComparison.Ordinal))
        {
            return true;
        }

        // On equal lengths the held text counts as the shorter one.
        var shorter = held.Length <= candidate.Length ? held : candidate;
        var longer = held.Length <= candidate.Length ? candidate : held;

        // Only for text long enough to be a sentence. A short word like "you" occurs inside far more
        // than one subtitle, and treating that as "the same line" is what suppressed genuinely
        // different short lines seen in rapid succession.
        if (shorter.Length >= MinContainmentLength && longer.Contains(shorter, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Texts under MinContainmentLength characters only match when they are exactly equal.
        if (shorter.Length < MinContainmentLength)
        {
            return false;
        }

        // Two readings of the same subtitle often differ by a misread letter or two, so length alone
        // cannot settle it; the edit-distance similarity decides.
        return Similarity(held, candidate) >= _sameTextSimilarity;
    }

    /// <summary>
    /// Similarity in [0.0, 1.0] between two pieces of text, where 1.0 is identical: the Levenshtein
    /// distance normalised by the longer length.
    /// </summary>
    public static double Similarity(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0)
        {
            return 1.0;
        }
        if (a.Length == 0 || b.Length == 0)
        {
            return 0.0;
        }

        // Only two rows of the distance table are kept, so memory grows with b's length alone.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the last swap, previous holds the final row.
        var distance = previous[b.Length];
        return 1.0 - (double)distance / Math.Max(a.Length, b.Length);
    }

    /// <summary>Collapses runs of whitespace, so cosmetic spacing differences between OCR passes do not count as text changes.</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // A space is only queued once something has been written, which drops leading
                // whitespace. Trailing whitespace is never flushed.
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>Joins every line of text for comparison rather than only the first, so a change in any of several lines is still seen as a change.</summary>
    private static string BuildTextKey(List<RecognizedTextBlock> blocks)
    {
        return string.Join('\u001F', blocks.Select(block => block.Text));
    }

    /// <summary>True when any block has moved far enough from where it was last shown. Lines that merely jitter by a pixel or two count as the same subtitle.</summary>
    private bool HasMoved(List<RecognizedTextBlock> blocks)
    {
        // A different number of lines always counts as movement. Otherwise lines are compared by
        // position in the list, so the order must match.
        if (blocks.Count != _lastBlocks.Count)
        {
            return true;
        }

        for (var i = 0; i < blocks.Count; i++)
        {
            // The tolerance comes from the line being compared against, so the same criterion works
            // whether the subtitle is a few pixels tall or more than a hundred.
            if (Math.Max(Math.Abs(blocks[i].Left - _lastBlocks[i].Left), Math.Abs(blocks[i].Top - _lastBlocks[i].Top)) >= MoveThreshold(_lastBlocks[i]))
            {
                return true;
            }
        }

        return false;
    }

    private FilteredRecognition Decide(string textKey, string text, List<RecognizedTextBlock> accepted, IReadOnlyList<RecognizedTextBlock> rejected, bool confidenceAvailable)
    {
        // Any pass that reaches a decision ends the run of empty passes, even when it only holds.
        _emptyPasses = 0;

        // Same text in the same place leaves all stored state untouched and returns Hold.
        if (string.Equals(textKey, _lastTextKey, StringComparison.Ordinal) && !HasMoved(accepted))
        {
            return new FilteredRecognition(RecognitionVerdict.Hold, text, accepted, rejected, confidenceAvailable);
        }

        _lastTextKey = textKey;
        _lastBlocks = accepted;
        _shownTexts = accepted.Count > 0
            ? accepted.Select(block => block.Text).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string> { text };

        return new FilteredRecognition(RecognitionVerdict.Updated, text, accepted, rejected, confidenceAvailable);
    }

    private FilteredRecognition Nothing(bool confidenceAvailable, IReadOnlyList<RecognizedTextBlock>? rejected = null)
    {
        // Before anything has been shown, empty passes are not counted.
        if (_lastTextKey is null)
        {
            return new FilteredRecognition(RecognitionVerdict.Hold, string.Empty, Array.Empty<RecognizedTextBlock>(), rejected ?? [], confidenceAvailable);
        }

        // The counter is raised before the comparison. With a limit of 3, the first two empty
        // passes hold and the third clears.
        if (++_emptyPasses < EmptyPassesBeforeClearing)
        {
            return new FilteredRecognition(RecognitionVerdict.Hold, string.Empty, Array.Empty<RecognizedTextBlock>(), rejected ?? [], confidenceAvailable);
        }

        _lastTextKey = null;
        _lastBlocks = new List<RecognizedTextBlock>();
        _shownTexts.Clear();
        _emptyPasses = 0;
        return new FilteredRecognition(RecognitionVerdict.Cleared, string.Empty, Array.Empty<RecognizedTextBlock>(), rejected ?? [], confidenceAvailable);
    }

    /// <summary>
    /// A line that has been predicted from OCR's own assumption but not yet proven. The sightings need
    /// not be one after the other: a pass in between that misses it must not reset the count. The
    /// wordings are merged as they grow, so the stored line ends up covering everything any of its
    /// sightings saw.
    /// </summary>
    private readonly record struct Candidate(string Text, int Sightings, int LastPass, int Left, int Top, int Right, int Bottom);
}
