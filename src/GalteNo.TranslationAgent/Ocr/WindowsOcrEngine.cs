using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Imaging;
using GalteNo.TranslationAgent.Translation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Recognises text with the Windows OCR engine
/// (<c>Windows.Media.Ocr</c>) — offline, free, and driven async.
/// </summary>
/// <remarks>
/// The surface is synchronous (<see cref="IOcrEngine"/>); the engine blocks
/// on each recognition rather than forcing the whole pipeline async. The
/// pixel format handed to Windows is BGRA8.
/// </remarks>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsOcrEngine : IOcrEngine, IDisposable
{
    /// <summary>
    /// The confidence a word with no confidence of its own is valued at —
    /// the maximum rather than a middle value, so an unmeasured word never
    /// drags a block's value down.
    /// </summary>
    public const float UnmeasuredConfidence = 100f;

    /// <summary>
    /// Null until Initialize finds an engine, and set back to null by Dispose, so IsInitialized and
    /// ResolvedLanguage follow it directly.
    /// </summary>
    private OcrEngine? _engine;
    private PreprocessMode _preprocess;
    private int _localRadius = FramePreprocessor.LocalRadius;
    private int _localGain = FramePreprocessor.LocalGainDefault;
    private bool _disposed;

    /// <inheritdoc />
    public bool IsInitialized => _engine is not null;

    /// <inheritdoc />
    public string EngineId => "windows";

    /// <summary>
    /// <c>Windows.Media.Ocr</c> reports no confidence of its own, so every
    /// word and block carries <see cref="UnmeasuredConfidence"/>.
    /// </summary>
    public bool ReportsConfidence => false;

    /// <inheritdoc />
    public string? ResolvedLanguage => _engine?.RecognizerLanguage.LanguageTag;

    /// <inheritdoc />
    /// <remarks>
    /// When no engine exists for the requested language, the user's profile
    /// languages are tried instead. A missing language pack is reported as
    /// <see cref="OcrErrors.LanguageDataMissing"/>; a second call after a
    /// successful one is <see cref="OcrErrors.AlreadyInitialized"/>.
    /// </remarks>
    public Result Initialize(OcrEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Checked before the language lookup, so a second call keeps the first engine and its
        // preprocessing settings untouched.
        if (IsInitialized)
        {
            return Result.Failure(OcrErrors.AlreadyInitialized);
        }

        var code = LanguageCodes.ToApiCode(options.Language);
        try
        {
            // TryCreateFromLanguage returns null rather than throwing when the language pack is
            // not installed, which is why the null check follows.
            _engine = OcrEngine.TryCreateFromLanguage(new Language(code));

            if (_engine is null)
            {
                _engine = OcrEngine.TryCreateFromUserProfileLanguages();
            }
        }
        catch (ArgumentException)
        {
            // A value the platform rejects outright (blank or malformed)
            // reads the same as not installed.
            _engine = null;
        }

        // Stored even when no engine was found; they are read only by a recognition call, which
        // needs an engine anyway.
        _preprocess = options.Preprocess;
        _localRadius = options.LocalRadius;
        _localGain = options.LocalGain;
        return _engine is not null
            ? Result.Success()
            : Result.Failure(OcrErrors.LanguageDataMissing);
    }

    /// <inheritdoc />
    public Result<OcrOutcome> Recognize(OcrFrame frame)
        => RecognizeWithWords(frame);

    /// <inheritdoc />
    public Result<OcrOutcome> RecognizeWithLayout(OcrFrame frame)
        => RecognizeWithWords(frame);

    /// <inheritdoc />
    public Result<OcrOutcome> RecognizeWithWords(OcrFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_engine is null)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.NotInitialized);
        }

        if (!frame.IsValid)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.InvalidFrame);
        }

        try
        {
            // Preprocessing writes into frame.Pixels in place, so the caller's buffer holds the
            // enhanced image after this call.
            if (_preprocess == PreprocessMode.LocalContrast)
            {
                FramePreprocessor.EnhanceLocal(frame.Pixels, frame.Width, frame.Height, _localRadius, _localGain);
            }
            else
            {
                FramePreprocessor.Enhance(frame.Pixels, _preprocess);
            }

            // Timing starts after preprocessing, so the elapsed time covers only bitmap creation
            // and recognition.
            var stopwatch = Stopwatch.StartNew();
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                CryptographicBuffer.CreateFromByteArray(frame.Pixels),
                BitmapPixelFormat.Bgra8,
                frame.Width,
                frame.Height);

            // Blocks the calling thread until recognition completes; calling this from a thread
            // whose context the awaited task needs could deadlock.
            var result = _engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
            stopwatch.Stop();

            // Each OCR line becomes one block, so the joined text below has one recognised line
            // per output line.
            var blocks = ToBlocks(result);

            return Result.Success(new OcrOutcome(
                string.Join(
                    Environment.NewLine,
                    blocks.Select(static block => block.Text)),
                stopwatch.Elapsed,
                blocks));
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            return Result.Failure<OcrOutcome>(OcrErrors.RecognitionFailed);
        }
    }

    private static List<RecognizedTextBlock> ToBlocks(OcrResult result)
    {
        var blocks = new List<RecognizedTextBlock>(result.Lines.Count);
        for (var lineIndex = 0; lineIndex < result.Lines.Count; lineIndex++)
        {
            var line = result.Lines[lineIndex];
            var words = new List<RecognizedWord>(line.Words.Count);
            foreach (var word in line.Words)
            {
                var rect = word.BoundingRect;
                words.Add(new RecognizedWord(
                    word.Text,
                    (int)Math.Round(rect.Left),
                    (int)Math.Round(rect.Top),
                    (int)Math.Round(rect.Left + rect.Width),
                    (int)Math.Round(rect.Top + rect.Height),
                    Confidence: UnmeasuredConfidence,
                    LineIndex: lineIndex));
            }

            // A line with no words would give Min and Max nothing to work on, which throws, so
            // such lines are skipped.
            if (words.Count == 0)
            {
                continue;
            }

            // The block's box is the union of its word boxes, e.g. words spanning 10–40 and 45–90
            // give Left 10 and Right 90.
            blocks.Add(new RecognizedTextBlock(
                string.Join(' ', words.Select(static w => w.Text)),
                words.Min(static w => w.Left),
                words.Min(static w => w.Top),
                words.Max(static w => w.Right),
                words.Max(static w => w.Bottom),
                UnmeasuredConfidence,
                LineCount: 1)
            {
                Words = words,
            });
        }

        return blocks;
    }

    public void Dispose()
    {
        _disposed = true;
        _engine = null;
    }
}
