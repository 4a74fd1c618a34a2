using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Stabilises per-frame OCR blocks over time so one stable caption is emitted instead of
/// one event per frame — especially when the game typewriter-reveals a line (which
/// otherwise floods the translation pipeline, serialising the background worker into
/// cancel-and-restart under load).
///
/// Two rules:
///
/// <para><c>ConfirmAfter = 2</c>: a text must be seen in two frames before it
/// is reported — for the typewritten PARTIAL states ("これ" → "これは") as much as for
/// blink noise. Blink words appear one frame only, and drop-in-replacement flicker is
/// handled by the twin rule, not by a longer wait.</para>
/// <para><c>ForgetAfter = 3</c>: a missing text is forgotten only after more than three
/// straight misses. Fast dialogue advances in one or two frames; the world banner,
/// vanishing for a single frame during a background scroll, must not vanish with it.</para>
/// </summary>
internal sealed class BlockSmoother
{
    /// <summary>Sightings before a track is reported.</summary>
    public const int ConfirmAfter = 2;

    /// <summary>Misses tolerated before a reported track is forgotten.</summary>
    public const int ForgetAfter = 3;

    /// <summary>Overlap needed to treat this frame's block as the same caption.</summary>
    private const double SameSpotOverlap = 0.5;

    /// <summary>Text similarity needed, together with overlap, to match a track.</summary>
    private const double SameTextRatio = 0.6;

    /// <summary>Per-edge tolerance in pixels for the "geometry unchanged" comparison.</summary>
    private const int Jitter = 4;

    /// <summary>
    /// A kept block still claiming this much of another block is a twin
    /// (emphasis-border duplicate, drop-in-replacement flicker) — even if its text reads
    /// slightly differently.
    /// </summary>
    private const double TwinOverlap = 0.3;

    /// <summary>Identical-text floor for the twin tests.</summary>
    private const double TwinTextRatio = 0.85;

    private readonly List<Track> _tracks = [];
    private IReadOnlyList<RecognizedTextBlock> _emitted = Array.Empty<RecognizedTextBlock>();

    /// <summary>Drops all tracks (call when OCR settings change).</summary>
    public void Reset()
    {
        // Clearing _emitted too means the next non-empty frame is always reported, not swallowed
        // as unchanged.
        _tracks.Clear();
        _emitted = Array.Empty<RecognizedTextBlock>();
    }

    /// <summary>
    /// Folds one frame's blocks in and returns the stable set, or <c>null</c> when it is
    /// unchanged from what was last returned (so the caller can drop the frame quietly).
    /// </summary>
    public IReadOnlyList<RecognizedTextBlock>? Update(IReadOnlyList<RecognizedTextBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        var matched = new HashSet<Track>();
        var unmatched = new List<Track>();

        foreach (RecognizedTextBlock block in blocks)
        {
            // Picks the unclaimed track with the most overlap. It must overlap at least 0.5 of the
            // smaller box and read at least 0.6 alike. The matched set keeps two blocks in one
            // frame from feeding the same track.
            Track? track = _tracks
                .Where(t => !matched.Contains(t)
                    && Overlap(t.Block, block) >= SameSpotOverlap
                    && TextSimilarity.Ratio(t.Block.Text, block.Text) >= SameTextRatio)
                .OrderByDescending(t => Overlap(t.Block, block))
                .FirstOrDefault();

            if (track is not null)
            {
                track.Block = block; // geometry follows the caption — text can re-read and shift
                // Seen only ever grows, so the Seen == ConfirmAfter test below is true on exactly
                // one update per track.
                track.Seen++;
                track.Missed = 0;
                matched.Add(track);
            }
            else
            {
                unmatched.Add(new Track { Block = block });
            }
        }

        // Unmatched reported tracks age out; new ones start unconfirmed.
        foreach (Track track in _tracks.Where(t => !matched.Contains(t)))
        {
            // This also ages unconfirmed tracks, so a one-frame blink is dropped after four
            // straight misses without ever being reported.
            track.Missed++;
        }

        // New tracks are added only after the aging pass, so they start with Missed = 0 rather
        // than 1.
        _tracks.AddRange(unmatched);

        // A just-confirmed track retires whatever it replaces. Two ways a writer hands
        // over a spot: OVERLAP (same block kept, e.g. "何事も" → "何事もなく、" — that
        // arrival is a string EXTENSION of the old one) or LOCALITY (a near-identical
        // line anchored close to the old block). Without this the old one re-appeared the
        // moment the new one vanished — two captions on screen, the old one frozen. Only
        // CONFIRMED arrivals retire, and only confirmed old tracks that were missed this
        // frame are retired. Seen == 2 means confirmed THIS frame: the counter only grows,
        // so it fires on exactly one update per arrival and never again.
        foreach (Track arrived in _tracks.Where(t => t.Seen == ConfirmAfter && t.Missed == 0)
                     .ToList())
        {
            // Only a confirmed track that was missed this frame is retired. A caption still
            // visible beside the arrival is never removed here.
            _tracks.RemoveAll(old =>
                !ReferenceEquals(old, arrived)
                && old.Confirmed
                && old.Missed > 0
                && (Overlap(old.Block, arrived.Block) >= SameSpotOverlap
                    || (TextSimilarity.Ratio(old.Block.Text, arrived.Block.Text) >= TwinTextRatio
                        && Near(old.Block, arrived.Block))));
        }

        // Missed > 3 means a track survives three straight misses and goes on the fourth.
        // Unconfirmed tracks are forgotten the same way.
        _tracks.RemoveAll(t => t.Missed > ForgetAfter);

        // Sorting by Top then Left gives a stable order, so SameAs can compare the lists position
        // by position.
        var confirmed = WithoutTwins(
                _tracks.Where(t => t.Confirmed).Select(t => t.Block))
            .OrderBy(b => b.Top)
            .ThenBy(b => b.Left)
            .ToList();

        // Same count, ordinally equal text and every edge within Jitter (4 px) count as unchanged.
        // Small box wobble therefore does not re-emit the set.
        if (SameAs(confirmed, _emitted))
        {
            return null;
        }

        _emitted = confirmed;
        return confirmed;
    }

    /// <summary>
    /// Drops the weaker of any two reported blocks that point at the same caption — text
    /// similar AND geometry close. Highest confidence wins, then longest text. Merging the
    /// two instead (covering rectangle) would put the largest text anywhere at the top: a
    /// caption flicker on screen region 2 would paint a rectangle over the world banner up
    /// top. This closes the twin that resurfaces after an overlapping pair already coexists
    /// in one frame (drop-in replacement flicker leaves the old and new tracks alive).
    /// </summary>
    private static List<RecognizedTextBlock> WithoutTwins(
        IEnumerable<RecognizedTextBlock> blocks) =>
        blocks
            .OrderByDescending(b => b.Confidence)
            .ThenByDescending(b => b.Text.Length)
            .Aggregate(new List<RecognizedTextBlock>(), static (kept, block) =>
            {
                // "Same spot" is overlap OR centre proximity, AND same text. Overlap alone
                // double-drew a caption whenever an emphasis border (gold stroke + dark
                // inner edge) made rec split the quad into two near-identical pieces, and
                // the two barely-overlapping pieces survived as a smeared double line.
                bool sameSpot = kept.Any(k =>
                    (Overlap(k, block) >= TwinOverlap || Near(k, block))
                    && TextSimilarity.Ratio(k.Text, block.Text) >= TwinTextRatio);
                // Blocks arrive strongest first, so the first of a twin pair is the one kept. Ties
                // on confidence go to the longer text.
                if (!sameSpot)
                {
                    kept.Add(block);
                }

                return kept;
            });

    private static bool SameAs(
        IReadOnlyList<RecognizedTextBlock> a,
        IReadOnlyList<RecognizedTextBlock> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Text, b[i].Text, StringComparison.Ordinal)
                || Math.Abs(a[i].Left - b[i].Left) > Jitter
                || Math.Abs(a[i].Top - b[i].Top) > Jitter
                || Math.Abs(a[i].Right - b[i].Right) > Jitter
                || Math.Abs(a[i].Bottom - b[i].Bottom) > Jitter)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether two blocks refer to the same on-screen spot even without geometric overlap:
    /// their rectangles' CENTRES sit within 1.5 widths / 2.5 heights of each other (the
    /// height allowance covers the drop-in flicker where a tall centred variant replaces a
    /// short one whose bottom half was covered by emphasis dots). Used only in combination
    /// with high text similarity — the looseness cannot merge genuinely distinct captions:
    /// a neighbouring line that also qualifies geometrically differs in text, and a real
    /// repeat of the same line appears far away.
    /// </summary>
    private static bool Near(RecognizedTextBlock a, RecognizedTextBlock b)
    {
        double dx = Math.Abs((a.Left + a.Right) / 2.0 - (b.Left + b.Right) / 2.0);
        double dy = Math.Abs((a.Top + a.Bottom) / 2.0 - (b.Top + b.Bottom) / 2.0);
        // With widths 100 and 80 and heights 20 and 18, the centres may be up to 150 px apart
        // across and 50 px apart down.
        return dx <= Math.Max(a.Width, b.Width) * 1.5
            && dy <= Math.Max(a.Height, b.Height) * 2.5;
    }

    /// <summary>
    /// Overlap relative to the SMALLER of the two boxes: while an image-only caption
    /// replaces a shorter kana one, the new bottom half can share only barely a third of
    /// the old line's bottom half — the same pixels as a fraction of its OWN area is well
    /// above that, which keeps the pair twinned through the replacement flicker.
    /// </summary>
    private static double Overlap(RecognizedTextBlock a, RecognizedTextBlock b)
    {
        // Boxes (0,0)-(100,20) and (50,10)-(150,30) share 50 x 10 = 500 px. Against the smaller
        // area of 2000 that gives 0.25, below SameSpotOverlap.
        int w = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        int h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        if (w <= 0 || h <= 0)
        {
            return 0d;
        }

        int smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
        // A zero-area box yields 0 rather than dividing by zero.
        return smaller <= 0 ? 0d : (double)w * h / smaller;
    }

    private sealed class Track
    {
        public required RecognizedTextBlock Block { get; set; }

        /// <summary>Appearances so far (1 until a second sighting).</summary>
        public int Seen { get; set; } = 1;

        public int Missed { get; set; }

        /// <summary>True once seen in two frames.</summary>
        public bool Confirmed => Seen >= ConfirmAfter;
    }
}
