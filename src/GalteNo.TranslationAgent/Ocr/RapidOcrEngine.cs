using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using RapidOcrNet;
using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Imaging;
using SkiaSharp;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// The engine used on old machines: `PaddleOCR v5` models run through
/// <c>RapidOcrNet</c> (Microsoft.ML.OnnxRuntime). It is not limited to AVX2,
/// which is the whole reason it exists.
/// </summary>
public sealed class RapidOcrEngine : IOcrEngine
{
    /// <summary>
    /// Folder holding the v5 models, relative to the agent directory.
    /// </summary>
    private const string ModelFolder = "models/v5";

    private const string DetectionModel = "ch_PP-OCRv5_mobile_det.onnx";
    private const string ClassifierModel = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    private const string RecognitionModel = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    private const string Dictionary = "ppocrv5_latin_dict.txt";

    private RapidOcr? _ocr;
    private RapidOcrOptions _options = RapidOcrOptions.Default;
    private PreprocessMode _preprocess;
    private int _localRadius = 24;
    private int _localGain = 3;
    private bool _disposed;

    /// <summary>The thread count every caller that has no preference should use.</summary>
    public const int DefaultThreads = 2;

    /// <inheritdoc />
    public bool IsInitialized => _ocr is not null;

    /// <inheritdoc />
    public string EngineId => "rapid";

    /// <inheritdoc />
    /// <remarks>The `DB` detection head reports a probability per text region.</remarks>
    public bool ReportsConfidence => true;

    /// <inheritdoc />
    /// <remarks>
    /// Checks the four model files before touching the engine, because a
    /// directory missing one is the realistic failure (a partial install) and
    /// the native message for it is no better than the managed one.
    /// </remarks>
    public Result Initialize(OcrEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsInitialized)
        {
            return Result.Failure(OcrErrors.AlreadyInitialized);
        }

        var root = Path.Combine(AppContext.BaseDirectory, ModelFolder);
        var detection = Path.Combine(root, DetectionModel);
        var classifier = Path.Combine(root, ClassifierModel);
        var recognition = Path.Combine(root, RecognitionModel);
        var dictionary = Path.Combine(root, Dictionary);
        // All four files are checked up front. Any one of them missing reports LanguageDataMissing
        // rather than a load failure from native code.
        if (!File.Exists(detection) || !File.Exists(classifier) || !File.Exists(recognition) || !File.Exists(dictionary))
        {
            return Result.Failure(OcrErrors.LanguageDataMissing);
        }

        // Committed only once every model and the dictionary have loaded.
        var ocr = new RapidOcr();
        try
        {
            // A thread count of zero or less becomes DefaultThreads (2).
            ocr.InitModels(detection, classifier, recognition, dictionary, ResolveThreads(options.OcrThreads));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or ApplicationException)
        {
            // A throw partway through (a refused dictionary load, a corrupt
            // model) would otherwise leave a half-initialised engine behind.
            // Disposing here refuses to hand back an engine that cannot work,
            // and the failure is reported as an `Error` rather than thrown.
            ocr.Dispose();
            // Only IOException, InvalidOperationException and ApplicationException are turned into
            // EngineLoadFailed. Any other exception escapes to the caller.
            return Result.Failure(OcrErrors.EngineLoadFailed);
        }

        // Settings are committed only after InitModels succeeds, so a failed Initialize leaves
        // IsInitialized false and the call can be retried.
        _ocr = ocr;
        // ReturnWordBox is switched on because ToWords needs per-word boxes. Without it every line
        // falls back to a single word spanning the whole line box.
        _options = RapidOcrOptions.Default with { ReturnWordBox = true };
        _preprocess = options.Preprocess;
        _localRadius = options.LocalRadius;
        _localGain = options.LocalGain;

        return Result.Success();
    }

    /// <summary>
    /// A requested count of zero or less means "use the default".
    /// </summary>
    private static int ResolveThreads(int requested) => requested > 0 ? requested : DefaultThreads;

    /// <inheritdoc />
    public Result<OcrOutcome> Recognize(OcrFrame frame) => RecognizeWithWords(frame);

    /// <inheritdoc />
    public Result<OcrOutcome> RecognizeWithLayout(OcrFrame frame) => RecognizeWithWords(frame);

    /// <inheritdoc />
    public Result<OcrOutcome> RecognizeWithWords(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_ocr is null)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.NotInitialized);
        }

        if (!frame.IsValid)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.InvalidFrame);
        }

        try
        {
            // Preprocessing writes into frame.Pixels in place, so the caller's buffer is changed
            // by recognition. A frame recognized twice is enhanced twice.
            if (_preprocess == PreprocessMode.LocalContrast)
            {
                FramePreprocessor.EnhanceLocal(
                    frame.Pixels, frame.Width, frame.Height, _localRadius, _localGain);
            }
            else
            {
                FramePreprocessor.Enhance(frame.Pixels, _preprocess);
            }

            // The stopwatch starts after preprocessing, so Elapsed covers bitmap wrapping and
            // detection but not contrast enhancement.
            var stopwatch = Stopwatch.StartNew();

            using var bitmap = ToBitmap(frame);
            OcrResult result = _ocr.Detect(bitmap, _options, default);
            stopwatch.Stop();

            var blocks = ToBlocks(result);
            // With no blocks the text is empty and the call still succeeds; an empty frame is not
            // an error.
            var text = string.Join(Environment.NewLine, blocks.Select(b => b.Text));
            return Result.Success(new OcrOutcome(text, stopwatch.Elapsed, blocks));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
        }
    }

    /// <summary>
    /// Wraps the frame's buffer without copying, as straight `BGRA`. The
    /// buffer stays pinned until the bitmap releases its pixels.
    /// </summary>
    private static SKBitmap ToBitmap(OcrFrame frame)
    {
        var bitmap = new SKBitmap();
        var info = new SKImageInfo(
            frame.Width,
            frame.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Unpremul);
        GCHandle handle = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
        // Freeing the pinned handle is left to the release callback, so it runs when the bitmap
        // gives up its pixels and never earlier. Freeing it before Detect finishes would let the
        // collector move the buffer under native code.
        bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, (_, _) => handle.Free(), null);
        return bitmap;
    }

    /// <summary>
    /// Converts the detected lines to blocks. A block's rectangle is the
    /// bounds of its words, or of the line's box when no word boxes came back.
    /// </summary>
    private static List<RecognizedTextBlock> ToBlocks(OcrResult result)
    {
        var blocks = new List<RecognizedTextBlock>(result.TextBlocks.Length);
        for (var index = 0; index < result.TextBlocks.Length; index++)
        {
            TextBlock detected = result.TextBlocks[index];
            var text = (detected.Text ?? string.Empty).Trim();
            // Lines that are blank after trimming are dropped, so block indices can skip numbers
            // while each word's line index still points at the engine's position.
            if (text.Length == 0)
            {
                continue;
            }

            var words = ToWords(detected, index);
            // When the engine gives no usable word boxes, the whole line becomes one word. It
            // takes the line's box and the line confidence, so the block below always has at least
            // one word and Min, Max and Average never see an empty list.
            if (words.Count == 0)
            {
                var fallback = Bounds(detected.BoxPoints);
                words.Add(new RecognizedWord(
                    text, fallback.Left, fallback.Top, fallback.Right, fallback.Bottom,
                    ToConfidence(detected), index));
            }

            // The block text is rebuilt from its words joined by single spaces, not from
            // detected.Text. The rectangle is the union of the word boxes, and confidence is the
            // unweighted word mean: words scoring 90 and 60 give 75.
            blocks.Add(new RecognizedTextBlock(
                string.Join(' ', words.Select(w => w.Text)),
                words.Min(w => w.Left),
                words.Min(w => w.Top),
                words.Max(w => w.Right),
                words.Max(w => w.Bottom),
                words.Average(w => w.Confidence),
                1)
            { Words = words });
        }

        return blocks;
    }

    /// <summary>
    /// Maps the model's per-word boxes onto words, each with its own score.
    /// Empty when the engine returned no word boxes, in which case the line
    /// stands alone.
    /// </summary>
    private static List<RecognizedWord> ToWords(TextBlock detected, int lineIndex)
    {
        WordBox[] boxes = detected.WordResults ?? Array.Empty<WordBox>();
        var words = new List<RecognizedWord>(boxes.Length);

        foreach (WordBox box in boxes)
        {
            var text = (box.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            var rect = Bounds(box.BoxPoints);
            words.Add(new RecognizedWord(
                text,
                rect.Left,
                rect.Top,
                rect.Right,
                rect.Bottom,
                // One score for the whole token: averaging its characters
                // would let a hedged inner letter hide inside a figure that
                // reads as certain.
                Math.Clamp(box.Score * 100, 0, 100),
                lineIndex));
        }

        return words;
    }

    /// <summary>
    /// Mean character probability of this line, on a `0..100` scale to match
    /// the native engine's figure. Falls back to the box score.
    /// </summary>
    private static float ToConfidence(TextBlock detected) =>
        detected.CharScores is { Length: > 0 } scores
            ? Math.Clamp(scores.Average() * 100, 0, 100)
            : Math.Clamp(detected.BoxScore * 100, 0, 100);

    private static (int Left, int Top, int Right, int Bottom) Bounds(SKPointI[] points)
    {
        // Missing points yield a zero-size box at the origin rather than throwing.
        if (points is null || points.Length == 0)
        {
            return (0, 0, 0, 0);
        }

        // Starting from the first point rather than int extremes keeps a single-point box exact,
        // with left equal to right.
        var left = points[0].X;
        var top = points[0].Y;
        var right = left;
        var bottom = top;
        foreach (SKPointI point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        return (left, top, right, bottom);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose can be called more than once: _ocr is nulled after its first disposal, and later
        // calls to Initialize or Recognize throw ObjectDisposedException.
        _disposed = true;
        _ocr?.Dispose();
        _ocr = null;
    }
}
