using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Imaging;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Runs a wrapped OCR engine twice per frame — once verbatim, once with a LOCAL
/// background flatten+contrast pass — and merges the blocks. The inner engine is
/// initialised with pre-processing off, so both passes see the frame as handed in; it is
/// disposed here only when this decorator owns it.
/// </summary>
public sealed class DualPassOcrEngine : IOcrEngine, IDisposable
{
    private readonly IOcrEngine _inner;
    private readonly bool _ownsInner;
    private bool _disposed;
    /// <summary>
    /// These defaults apply until Initialize supplies LocalRadius and LocalGain.
    /// </summary>
    private int _localRadius = 24;
    private int _localGain = 3;

    /// <param name="ownsInner">
    /// <c>true</c> when this decorator is the only owner of the engine and disposes it;
    /// <c>false</c> when something else owns the engine and hands it in.
    /// </param>
    public DualPassOcrEngine(IOcrEngine inner, bool ownsInner = true)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _ownsInner = ownsInner;
    }

    public bool IsInitialized => _inner.IsInitialized;

    public string EngineId => _inner.EngineId + "+local";

    public bool ReportsConfidence => _inner.ReportsConfidence;

    public Result Initialize(OcrEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Preprocess Off: the frame must arrive bit-identical to what was captured; the
        // local pass does its own enhancement.
        _localRadius = options.LocalRadius;
        _localGain = options.LocalGain;
        // The with-expression builds a copy of options, so only the inner engine sees Preprocess
        // off. The radius and gain read above still come from the caller's options.
        return _inner.Initialize(options with { Preprocess = PreprocessMode.Off });
    }

    public Result<OcrOutcome> Recognize(OcrFrame frame) => RecognizeWithWords(frame);

    public Result<OcrOutcome> RecognizeWithLayout(OcrFrame frame) => RecognizeWithWords(frame);

    public Result<OcrOutcome> RecognizeWithWords(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // If the verbatim pass fails, the failure is returned and the local pass is never run.
        Result<OcrOutcome> primary = _inner.RecognizeWithWords(frame);
        if (primary.IsFailure)
        {
            return primary;
        }

        // Local pass on a COPY of the already-cropped frame (the crop window is the key:
        // background restricted to the text's own neighbourhood), with coordinates kept.
        var localFrame = new OcrFrame(
            (byte[])frame.Pixels.Clone(), frame.Width, frame.Height, frame.OriginX, frame.OriginY);

        if (!FramePreprocessor.EnhanceLocal(
                localFrame.Pixels, localFrame.Width, localFrame.Height,
                _localRadius, _localGain))
        {
            // Local enhancement not applied: the verbatim result stands.
            return primary;
        }

        // If the local pass fails, the verbatim result is returned unchanged instead of the
        // failure.
        Result<OcrOutcome> local = _inner.RecognizeWithWords(localFrame);
        if (local.IsFailure)
        {
            return primary;
        }

        OcrOutcome a = primary.Value;
        OcrOutcome b = local.Value;
        var merged = new List<RecognizedTextBlock>(a.Blocks.Count + b.Blocks.Count);
        merged.AddRange(a.Blocks);
        foreach (RecognizedTextBlock block in b.Blocks)
        {
            // Verbatim blocks always win. A local block is added only if it does not cover half of
            // the smaller box of any block already in the list, including local blocks added
            // before it.
            if (!merged.Any(existing => Overlaps(existing, block)))
            {
                merged.Add(block);
            }
        }

        // Elapsed is the sum of both passes, so callers see the real cost of the dual read.
        return Result.Success(new OcrOutcome(
            string.Join(Environment.NewLine, merged.Select(static b => b.Text)),
            a.Elapsed + b.Elapsed,
            merged));
    }

    private static bool Overlaps(RecognizedTextBlock a, RecognizedTextBlock b)
    {
        int w = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        int h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        if (w <= 0 || h <= 0)
        {
            return false;
        }

        // Math.Max(1, ...) keeps a degenerate box from giving a zero denominator.
        int smaller = Math.Min(Math.Max(1, a.Width * a.Height), Math.Max(1, b.Width * b.Height));
        // This means at least half of the smaller box. For example, 500 shared px against a
        // smaller box of 800 passes, since 1000 >= 800.
        return w * h * 2 >= smaller;
    }

    public void Dispose()
    {
        _disposed = true;
        // An engine handed in with ownsInner false is left running for its owner to dispose.
        if (_ownsInner)
        {
            _inner.Dispose();
        }
    }
}
