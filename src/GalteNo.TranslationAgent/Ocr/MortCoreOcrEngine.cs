/*
 * Runs OCR on captured frames through a native engine library that is loaded by a custom import
 * resolver. Initialize runs the preflight checks, claims the single process-wide engine slot
 * through a static interlocked counter, configures the native engine and keeps the preprocessing
 * settings; Dispose gives the slot back. Each of the three recognize methods checks state and
 * frame, clears its own reusable buffers, preprocesses the pixels, times the native call and
 * converts the result. The layout and word modes get back a count of fixed-size structs whose
 * offsets point into a shared text buffer, and consecutive entries with the same paragraph and
 * block indices are merged into one block. Native faults and load errors come back as failure
 * Results instead of exceptions.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Imaging;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// <see cref="IOcrEngine"/> backed by the MORT Tesseract build
/// (<c>DLL\MORT_CORE.dll</c>). The native engine is process-wide: instances
/// share one engine, so only one may be initialized at a time. Requires AVX2
/// and the engine and language files to be present.
/// </summary>
public sealed class MortCoreOcrEngine : IOcrEngine, IDisposable
{
    // One extra char per buffer keeps a terminating null after the result text.
    internal const int ResultBufferChars = 65536;

    /// <summary>
    /// Width and height of the single cut area that ApplyAreas sets up when no inclusion area is
    /// given.
    /// </summary>
    private const int WholeFrameExtent = 32768;
    /// <summary>
    /// Recognize clears and reuses these two buffers on each call; only _recognizedText is read
    /// back, while _substitutedText is passed as the native call's second output.
    /// </summary>
    private readonly char[] _recognizedText = new char[ResultBufferChars + 1];
    private readonly char[] _substitutedText = new char[ResultBufferChars + 1];
    /// <summary>
    /// One text buffer serves every line of a layout pass; each line struct locates its text by
    /// offset and length inside it.
    /// </summary>
    private readonly char[] _layoutText = new char[ResultBufferChars + 1];
    /// <summary>
    /// Its length goes to the native call as the capacity, and GroupIntoParagraphs reads entries
    /// only up to the returned count.
    /// </summary>
    private readonly MortCoreInterop.LorvedexOcrLine[] _layoutLines = new MortCoreInterop.LorvedexOcrLine[MaxLinesPerPass];
    private readonly char[] _wordText = new char[ResultBufferChars + 1];
    /// <summary>
    /// Same scheme as the layout arrays, but per word, with room for MaxWordsPerPass entries.
    /// </summary>
    private readonly MortCoreInterop.LorvedexOcrWord[] _words = new MortCoreInterop.LorvedexOcrWord[MaxWordsPerPass];
    /// <summary>
    /// Copied from the options in Initialize; the initial 24 and 3 match the OcrEngineOptions
    /// defaults.
    /// </summary>
    private PreprocessMode _preprocess;
    private int _localRadius = 24, _localGain = 3;

    // int, not bool: the interlocked increment is an atomic claim of the DLL's
    // single global instance.
    private static int _instanceCount;
    /// <summary>
    /// Static because SetDllImportResolver works per assembly and throws if a resolver is already
    /// set; ResolverGate guards both the check and the set.
    /// </summary>
    private static bool _resolverRegistered;
    private static readonly object ResolverGate = new();
    private bool _disposed;
    private const int MaxLinesPerPass = 512;
    private const int MaxWordsPerPass = 4096;

    internal static int InstanceCount => Volatile.Read(ref _instanceCount);

    public bool IsInitialized { get; private set; }

    public string EngineId => "tesseract";

    public bool ReportsConfidence => true;

    /// <summary>
    /// Checks run before the claim, so a failed preflight never touches the counter, and the claim
    /// comes before any native call, so two instances cannot both configure the shared engine.
    /// </summary>
    public Result Initialize(OcrEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A repeated call on an instance that is already initialized fails without changing the
        // counter.
        if (IsInitialized)
        {
            return Result.Failure(OcrErrors.AlreadyInitialized);
        }

        Result preflight = RunPreflight(options.Language);
        if (preflight.IsFailure)
        {
            return preflight;
        }

        // Example: the first claimant raises the counter from 0 to 1 and goes on; a second sees 2,
        // decrements back to 1 and gets AlreadyInitialized.
        if (Interlocked.Increment(ref _instanceCount) > 1)
        {
            Interlocked.Decrement(ref _instanceCount);
            return Result.Failure(OcrErrors.AlreadyInitialized);
        }

        // Each catch below releases the claim before returning, so a failed load leaves the slot
        // free for a later attempt.
        try
        {
            // Must come before ConfigureNativeEngine, whose calls are the first to resolve the
            // native library through this resolver.
            EnsureResolverRegistered();
            ConfigureNativeEngine(options);
            _preprocess = options.Preprocess;
            _localRadius = options.LocalRadius;
            _localGain = options.LocalGain;
            // Set only after native configuration succeeded; Dispose relies on it to decide
            // whether to release the claim.
            IsInitialized = true;
            return Result.Success();
        }
        catch (DllNotFoundException)
        {
            Interlocked.Decrement(ref _instanceCount);
            return Result.Failure(OcrErrors.EngineMissing);
        }
        catch (BadImageFormatException)
        {
            Interlocked.Decrement(ref _instanceCount);
            return Result.Failure(OcrErrors.EngineLoadFailed);
        }
        catch (EntryPointNotFoundException)
        {
            Interlocked.Decrement(ref _instanceCount);
            return Result.Failure(OcrErrors.InitializationFailed);
        }
        catch (SEHException)
        {
            Interlocked.Decrement(ref _instanceCount);
            return Result.Failure(OcrErrors.InitializationFailed);
        }
    }

    public Result<OcrOutcome> Recognize(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsInitialized)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.NotInitialized);
        }

        if (!frame.IsValid)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.InvalidFrame);
        }

        // Never hand the native layer an uninitialized or stale tail.
        Array.Clear(_recognizedText);
        Array.Clear(_substitutedText);

        try
        {
            // Local contrast needs the frame's dimensions and tuning values; the other modes take
            // only the pixels and the mode.
            if (_preprocess == PreprocessMode.LocalContrast)
            {
                FramePreprocessor.EnhanceLocal(frame.Pixels, frame.Width, frame.Height, _localRadius, _localGain);
            }
            else
            {
                FramePreprocessor.Enhance(frame.Pixels, _preprocess);
            }

            // The timing covers only the native call, so Elapsed leaves out preprocessing and the
            // conversion of the result.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            MortCoreInterop.processOcrWithData(
                _recognizedText,
                _substitutedText,
                frame.Width,
                frame.Height,
                frame.OriginX,
                frame.OriginY,
                frame.Pixels);
            stopwatch.Stop();

            // The text ends at the first null the native side leaves in the cleared buffer.
            return Result.Success(new OcrOutcome(ReadNullTerminated(_recognizedText), stopwatch.Elapsed));
        }
        catch (SEHException)
        {
            // A native access violation must never escape and kill the agent.
            return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
        }
    }

    /// <summary>
    /// Native layout recognition: the recognized text plus per-line placement,
    /// grouped into paragraph blocks.
    /// </summary>
    public Result<OcrOutcome> RecognizeWithLayout(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsInitialized)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.NotInitialized);
        }

        if (!frame.IsValid)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.InvalidFrame);
        }

        Array.Clear(_layoutText);
        // Clearing the structs keeps entries from an earlier pass from holding stale offsets.
        Array.Clear(_layoutLines);

        try
        {
            if (_preprocess == PreprocessMode.LocalContrast)
            {
                FramePreprocessor.EnhanceLocal(frame.Pixels, frame.Width, frame.Height, _localRadius, _localGain);
            }
            else
            {
                FramePreprocessor.Enhance(frame.Pixels, _preprocess);
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The return value is the number of line entries filled, or a negative value on
            // failure.
            int lineCount = MortCoreInterop.LorvedexProcessOcrWithLayout(
                _layoutText, _layoutText.Length,
                _layoutLines, _layoutLines.Length,
                frame.Width, frame.Height, frame.OriginX, frame.OriginY,
                frame.Pixels);
            stopwatch.Stop();

            if (lineCount < 0)
            {
                // A negative count is a native-side failure.
                return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
            }

            // With a count of zero there are no paragraphs, and the joined text is empty.
            List<RecognizedTextBlock> paragraphs = GroupIntoParagraphs(_layoutText, _layoutLines, lineCount);
            string recognized = string.Join(
                Environment.NewLine,
                paragraphs.Select(static block => block.Text));

            return Result.Success(new OcrOutcome(recognized, stopwatch.Elapsed, paragraphs));
        }
        catch (SEHException)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
        }
        catch (EntryPointNotFoundException)
        {
            // The module resolves but the export does not.
            return Result.Failure<OcrOutcome>(OcrErrors.EngineMissing);
        }
    }

    /// <summary>
    /// Word-granule native recognition: every word with its box, grouped into
    /// paragraph blocks.
    /// </summary>
    public Result<OcrOutcome> RecognizeWithWords(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsInitialized)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.NotInitialized);
        }

        if (!frame.IsValid)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.InvalidFrame);
        }

        Array.Clear(_wordText);
        Array.Clear(_words);

        try
        {
            if (_preprocess == PreprocessMode.LocalContrast)
            {
                FramePreprocessor.EnhanceLocal(frame.Pixels, frame.Width, frame.Height, _localRadius, _localGain);
            }
            else
            {
                FramePreprocessor.Enhance(frame.Pixels, _preprocess);
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The return value is the number of word entries filled, or a negative value on
            // failure.
            int wordCount = MortCoreInterop.LorvedexProcessOcrWithWords(
                _wordText, _wordText.Length,
                _words, _words.Length,
                frame.Width, frame.Height, frame.OriginX, frame.OriginY,
                frame.Pixels);
            stopwatch.Stop();

            if (wordCount < 0)
            {
                return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
            }

            List<RecognizedTextBlock> paragraphs = GroupWordsIntoParagraphs(_wordText, _words, wordCount);
            string recognized = string.Join(
                Environment.NewLine,
                paragraphs.Select(static block => block.Text));

            return Result.Success(new OcrOutcome(recognized, stopwatch.Elapsed, paragraphs));
        }
        catch (SEHException)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
        }
        catch (EntryPointNotFoundException)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.EngineMissing);
        }
    }

    private static List<RecognizedTextBlock> GroupWordsIntoParagraphs(
        char[] textBuffer,
        MortCoreInterop.LorvedexOcrWord[] words,
        int wordCount)
    {
        var blocks = new List<RecognizedTextBlock>();
        int index = 0;

        while (index < wordCount)
        {
            int paragraphIndex = words[index].ParagraphIndex;
            int blockIndex = words[index].BlockIndex;
            // The box starts from the run's first word and is widened only by words with non-empty
            // text.
            int left = words[index].Left;
            int top = words[index].Top;
            int right = words[index].Right;
            int bottom = words[index].Bottom;
            var entries = new List<RecognizedWord>();
            var lines = new HashSet<int>();

            while (index < wordCount
                   && words[index].ParagraphIndex == paragraphIndex
                   && words[index].BlockIndex == blockIndex)
            {
                ref MortCoreInterop.LorvedexOcrWord word = ref words[index];
                string text = ReadLineText(textBuffer, word.TextOffset, word.TextLength);
                if (text.Length > 0)
                {
                    left = Math.Min(left, word.Left);
                    top = Math.Min(top, word.Top);
                    right = Math.Max(right, word.Right);
                    bottom = Math.Max(bottom, word.Bottom);
                    entries.Add(new RecognizedWord(text, word.Left, word.Top, word.Right, word.Bottom, word.Confidence, word.LineIndex));
                    lines.Add(word.LineIndex);
                }

                index++;
            }

            // index has already moved past this run, so continue skips a run made only of empty
            // words.
            if (entries.Count == 0)
            {
                continue;
            }

            blocks.Add(new RecognizedTextBlock(
                string.Join(' ', entries.Select(static w => w.Text)),
                left,
                top,
                right,
                bottom,
                entries.Average(static w => w.Confidence),
                lines.Count) { Words = entries });
        }

        return blocks;
    }

    /// <summary>
    /// Groups lines into blocks the same way words are grouped: by runs of consecutive equal
    /// paragraph and block indices.
    /// </summary>
    private static List<RecognizedTextBlock> GroupIntoParagraphs(
        char[] textBuffer,
        MortCoreInterop.LorvedexOcrLine[] lines,
        int lineCount)
    {
        var blocks = new List<RecognizedTextBlock>();
        int index = 0;

        while (index < lineCount)
        {
            int paragraphIndex = lines[index].ParagraphIndex;
            int blockIndex = lines[index].BlockIndex;
            int left = lines[index].Left, top = lines[index].Top, right = lines[index].Right, bottom = lines[index].Bottom;
            // Block confidence is the minimum over the run. Example: lines at 90 and 70 give 70,
            // while LineConfidences keeps [90, 70].
            float confidence = lines[index].Confidence;
            var pieces = new List<string>();
            var pieceConfidences = new List<float>();
            int cores = 0;

            while (index < lineCount && lines[index].ParagraphIndex == paragraphIndex && lines[index].BlockIndex == blockIndex)
            {
                ref MortCoreInterop.LorvedexOcrLine line = ref lines[index];
                // Box and confidence include every line in the run, even lines whose text turns
                // out empty.
                left = Math.Min(left, line.Left);
                top = Math.Min(top, line.Top);
                right = Math.Max(right, line.Right);
                bottom = Math.Max(bottom, line.Bottom);
                confidence = Math.Min(confidence, line.Confidence);

                string text = ReadLineText(textBuffer, line.TextOffset, line.TextLength);
                if (text.Length > 0)
                {
                    pieces.Add(text);
                    pieceConfidences.Add(line.Confidence);
                }

                // The count includes empty lines, unlike pieces and pieceConfidences.
                cores++;
                index++;
            }

            if (pieces.Count == 0)
            {
                continue;
            }

            blocks.Add(new RecognizedTextBlock(string.Join(' ', pieces), left, top, right, bottom, confidence, cores)
            {
                LineConfidences = pieceConfidences,
            });
        }

        return blocks;
    }

    /// <summary>
    /// Reads one result entry from the shared text buffer, trimmed; an entry
    /// outside the buffer yields an empty string.
    /// </summary>
    private static string ReadLineText(char[] buffer, int offset, int length)
    {
        // Rejects a negative offset, a non-positive length and any range that ends past the
        // buffer.
        if (offset < 0 || length <= 0 || offset + length > buffer.Length)
        {
            return string.Empty;
        }

        // Trimming turns whitespace-only entries into empty strings, which the grouping methods
        // then drop.
        return new string(buffer, offset, length).Trim();
    }

    private static string ReadNullTerminated(char[] buffer)
    {
        // Without a null the whole buffer becomes the text.
        int terminator = Array.IndexOf(buffer, '\0');
        return terminator >= 0
            ? new string(buffer, 0, terminator)
            : new string(buffer);
    }

    /// <summary>
    /// Checks run in order (CPU, engine file, language data), and the first failure is the one
    /// returned.
    /// </summary>
    private static Result RunPreflight(string language)
    {
        if (!Avx2.IsSupported)
        {
            return Result.Failure(OcrErrors.CpuNotSupported);
        }

        if (!File.Exists(AgentPaths.EnginePath))
        {
            return Result.Failure(OcrErrors.EngineMissing);
        }

        if (!File.Exists(AgentPaths.LanguageDataPath(language)))
        {
            return Result.Failure(OcrErrors.LanguageDataMissing);
        }

        return Result.Success();
    }

    private static void EnsureResolverRegistered()
    {
        lock (ResolverGate)
        {
            if (_resolverRegistered)
            {
                return;
            }

            // Only the exact import name is mapped to the configured engine path; returning
            // IntPtr.Zero for other names leaves them to the default resolution.
            NativeLibrary.SetDllImportResolver(
                typeof(MortCoreOcrEngine).Assembly,
                static (libraryName, _, _) =>
                    libraryName == "DLL\\MORT_CORE.dll"
                        ? NativeLibrary.Load(AgentPaths.EnginePath)
                        : IntPtr.Zero);
            _resolverRegistered = true;
        }
    }

    private static void ConfigureNativeEngine(OcrEngineOptions options)
    {
        // The first, third and fourth flags follow SaveDebugCaptures, and the second is always
        // false.
        MortCoreInterop.SetIsDebugMode(
            options.SaveDebugCaptures,
            false,
            options.SaveDebugCaptures,
            options.SaveDebugCaptures);

        MortCoreInterop.SetIsActiveWindow(false);
        MortCoreInterop.SetIsUseJpn(false);
        MortCoreInterop.SetRemoveSpace(false);

        MortCoreInterop.setUseDB(false, false, string.Empty);

        MortCoreInterop.setUseCheckSpelling(false, false, string.Empty);
        // A zero or negative zoom falls back to 1.0.
        float zoom = options.ZoomFactor > 0 ? options.ZoomFactor : 1.0f;
        MortCoreInterop.setAdvencedImgOption(
            false,
            false,
            false,
            zoom,
            false,
            0);

        // Areas and options are set before initOcr and the language after it, and for "eng" in any
        // letter case setTessdata is not called.
        ApplyAreas(options.Areas);
        MortCoreInterop.initOcr();

        if (!string.Equals(options.Language, "eng", StringComparison.OrdinalIgnoreCase))
        {
            MortCoreInterop.setTessdata(options.Language, false);
        }
    }

    private static void ApplyAreas(IReadOnlyList<OcrAreaDefinition> areas)
    {
        // Inclusion areas are passed as cut points, exception areas as except
        // points.
        List<OcrAreaDefinition> inclusion = areas.Where(static a => !a.IsException).ToList();
        List<OcrAreaDefinition> exception = areas.Where(static a => a.IsException).ToList();

        if (inclusion.Count == 0)
        {
            // Without inclusion areas a single area covers the whole frame.
            MortCoreInterop.setCutPoint(
                new int[1],
                new int[1],
                [WholeFrameExtent],
                [WholeFrameExtent],
                1);
        }
        else
        {
            // Parallel arrays with one element per area, in the order of the list, plus their
            // count.
            MortCoreInterop.setCutPoint(
                [.. inclusion.Select(static a => a.X)],
                [.. inclusion.Select(static a => a.Y)],
                [.. inclusion.Select(static a => a.Width)],
                [.. inclusion.Select(static a => a.Height)],
                inclusion.Count);
        }

        // This is called even when there are no exception areas, with empty arrays and a count of
        // 0.
        MortCoreInterop.SetExceptPoint(
            [.. exception.Select(static a => a.X)],
            [.. exception.Select(static a => a.Y)],
            [.. exception.Select(static a => a.Width)],
            [.. exception.Select(static a => a.Height)],
            exception.Count);

        MortCoreInterop.ClearOcrColorSet();
        // There is one color set per cut area: 1 for the whole-frame area, otherwise one per
        // inclusion area, each holding only the value 0.
        int colorSets = inclusion.Count == 0 ? 1 : inclusion.Count;
        for (int index = 0; index < colorSets; index++)
        {
            MortCoreInterop.AddOcrColorSet(new[] { 0 }, 1);
        }
    }

    /// <summary>
    /// Releases the claim so that a fresh initialization becomes possible.
    /// </summary>
    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Only an initialized instance holds the claim, so a never-initialized or failed instance
        // never decrements the count held by another instance.
        if (IsInitialized)
        {
            IsInitialized = false;
            Interlocked.Decrement(ref _instanceCount);
        }

        GC.SuppressFinalize(this);
    }
}
