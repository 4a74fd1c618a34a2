/*
 * Turns a command line into one immutable options record that picks the agent's mode and tunes
 * capture, OCR filtering, overlay and translation. Parse reads the tokens once, left to right,
 * with one switch case per flag. A flag that takes a value consumes the token after it, and the
 * first bad token ends the parse with the shared InvalidArguments error. After the loop, Parse
 * applies the checks that span several flags: the keep threshold against the show threshold, the
 * need for a mode, and a dual-pass default drawn from the engine. The API key comes from the
 * environment, and two helpers turn the provider and region tokens into typed values.
 */
using System.Globalization;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Imaging;

namespace GalteNo.TranslationAgent;

/// <summary>
/// What the agent was asked to do, and with what.
/// </summary>
/// <param name="DumpOcrInput">
/// Write every image handed to the OCR engine to disk as PNG, with a log of its real
/// coordinates and pixel dimensions.
/// </param>
/// <param name="Layout">
/// Report every paragraph's bounding box, in the frame's own pixels and with the
/// engine's own confidence about it.
/// </param>
public sealed record AgentOptions(
    AgentMode Mode,
    string? ImagePath,
    string Language,
    bool SaveDebugCaptures,
    bool VerboseEngine,
    int MinIntervalMs = 400,
    bool SelectRegion = false,
    NormalizedCaptureRegion? Region = null,
    bool DumpOcrInput = false,
    bool ShowOverlay = false,
    bool Layout = false,
    // On by default: line confidence was measured actively misleading for game UI
    // (one unmappable glyph scored a whole readable line 14, then 75). Words are the thing
    // the confidence filter can actually act on.
    bool Words = true,
    double MinConfidence = TranslationSettings.DefaultMinConfidence,
    double KeepConfidence = TranslationSettings.DefaultKeepConfidence,
    double WordMinConfidence = TranslationSettings.DefaultWordMinConfidence,
    double MinWordCoverage = TranslationSettings.DefaultMinWordCoverage,
    double SameTextSimilarity = TranslationSettings.DefaultSameTextSimilarity,
    float ZoomFactor = 1f,
    PreprocessMode Preprocess = PreprocessMode.Off,
    // The Windows recogniser by default (measured): it is both ~five times faster and
    // a better reader of small text, and it honestly reports no confidence — which now makes
    // the confidence half of the filter step aside for it instead of defaulting to zero.
    TranslationOcrEngine OcrEngine = TranslationOcrEngine.Windows,
    // Radius for the local-background subtraction sample.
    int LocalRadius = 24,
    // The multiplier of that subtraction's contrast stretch.
    int LocalGain = 3,
    int OcrThreads = 0,
    bool DualPass = true,
    string TargetLanguage = "fas",
    bool Translate = true,
    string? TextToTranslate = null,
    // Expose every recognised paragraph's verdict, so the floor can be chosen from
    // measured numbers.
    bool DebugFilter = false,
    int ContentId = 0,
    // Each translation borrows the size and colour of the original text it replaces.
    // On by default; `--no-auto-text-style` turns it off.
    bool AutoTextStyle = true,
    // Where each translation sits inside the box drawn over the text it replaces.
    // Named for the edge you SEE it against — WPF's own
    // alignment is relative to reading order, which is this inverted for Arabic script,
    // so it would have handed one and the same setting two opposite answers.
    TranslationTextAlignment TextAlignment = TranslationTextAlignment.Center,
    // Which service translates the text.
    TranslationProviderKind Provider = TranslationProviderKind.GoogleFree,
    // Only the keyed providers need this, and it is NEVER taken as an argument: a
    // command line is readable by every process on the machine, which would hand any
    // script on it a paid key.
    string? ApiKey = null,
    string? ProviderModel = null,
    string? ProviderBaseUrl = null,
    string? StyleBrief = null)
{
    /// <summary>
    /// The name the agent reads its API key from. An environment variable, not an
    /// argument: a key as an argument sits in the process command line, and that is
    /// visible to every process on the machine.
    /// </summary>
    public const string ApiKeyEnvironmentVariable = "LORVEDEX_TRANSLATE_API_KEY";

    /// <summary>
    /// Help text for --help. Parse never reads it, so every default, range and flag name it quotes
    /// has to be kept in step with Parse and the record's parameter defaults by hand. The exit
    /// codes it lists are neither produced nor checked in this type.
    /// </summary>
    public const string Usage = """
        TelneLix — Lorvedex Live Translation OCR agent

          --check                    Run the pre-flight checks only (CPU, engine, language data)
                                     and report, without loading the OCR engine.

          --image <path>             Recognise text in an image file and print it. Standalone
                                     manual test path: no game, no launcher, no IPC involved.

          --overlay                  Show the overlay window (transparent, always-on-top,
                                     click-through) with sample Persian text, then wait.
                                     Combine with --image to display that image's OCR result
                                     in the overlay instead — the OCR-to-overlay path end to
                                     end, without capture, translation or IPC.
                                     Combine with --capture for the live chain (TRANS-010):
                                     whatever is read from the game appears on the overlay as
                                     it is read, positioned over the OCR region.
                                     Close it with Ctrl+Alt+Q.

          --language <code>          tessdata language code. Default: eng

          --debug-capture            Have the OCR engine write capture_Original.bmp and
                                     capture_Result.bmp next to the agent — the exact images it
                                     handed Tesseract. Useful when output looks wrong and the
                                     question is whether the engine even received what you think.

          --capture                  Standalone test of real screen capture (TRANS-009): shows
                                     the system window picker, then runs OCR continuously on the
                                     chosen window and prints each recognised pass. No overlay,
                                     no translation, no IPC. Combine with --debug-capture to see
                                     exactly what the engine received. Stop with Ctrl+C.

          --select-region            After picking the window, show a still frame of it and let
                                     you drag the area OCR should read — typically the subtitle
                                     band. Without this the whole window is read, which on a real
                                     game means menus and background artwork are fed to the engine
                                     alongside the dialogue. Enter confirms, R fetches a fresh
                                     frame, Esc keeps the whole window.

          --region L,T,W,H           Use this OCR region instead of the interactive selector,
                                     as percentages of the window: left, top, width, height.
                                     "--region 19,66,59,30" reads a band 59% wide and 30% tall
                                     starting 19% from the left and 66% down. Works with --image
                                     too, which makes the crop reproducible without a game or the
                                     picker in the way.

          --dump-ocr-input           Write every image handed to the OCR engine to disk as a PNG,
                                     under ocr-input-dumps\ next to the agent, with a
                                     coordinates.log recording the crop rectangle, the content and
                                     texture sizes, and the row pitch behind each one. This is what
                                     the engine actually received, before MORT_CORE's own region
                                     and DPI handling — unlike --debug-capture, which shows what it
                                     saw after. Debug only: it writes a file per OCR pass.

          --layout                   Use the layout-aware OCR path: as well as the text, report
                                     each paragraph's bounding box in the frame's own pixels and
                                     the engine's confidence in it. With --image this prints the
                                     boxes, which is how the geometry can be checked against an
                                     image whose text positions are already known. The overlay
                                     uses this automatically to place each translation on the
                                     text it belongs to.

          --words                    Use the word-level OCR path: report a box and a confidence
                                     for EVERY WORD instead of every line. On by default, because
                                     line confidence is actively misleading for game UI text - a
                                     real session read "hold (Q) to use the inhaler" perfectly at
                                     line confidence 14 and read it WRONG at its ceiling of 75,
                                     because one unmappable controller glyph poisons the whole
                                     line's score.

          --no-words                 Fall back to the line-level path. Use it to compare the two,
                                     or against an older MORT_CORE.dll that predates the word
                                     export.

          --min-interval-ms <ms>     Throttle floor between OCR passes in --capture mode.
                                     Default: 400 (§N.1.4). Frames arriving faster than this, or
                                     while a pass is already running, are dropped, not queued.

          --min-confidence <0-100>   Confidence a paragraph needs before the overlay shows it
                                     (§N.3). Default: 78, measured from a real session: clean
                                     subtitles and menus score 88-97, fades and transitions score
                                     0-55, and almost nothing lands in between. Pass 0 to turn
                                     the filter off and see everything.

          --keep-confidence <0-100>  The lower confidence a paragraph ALREADY on screen needs to
                                     stay there. Default: 65. Two thresholds because one flickers:
                                     a fixed UI string was measured scoring 67, 60, 64, 62, 58,
                                     63, 56, 61 on consecutive passes, switching the overlay on
                                     and off across a single threshold. Must not exceed
                                     --min-confidence.

          --word-confidence <0-100>  Confidence a single WORD needs to stay in the sentence.
                                     Default: 50. Words below it are dropped and the rest of the
                                     sentence is kept, so one unreadable button glyph no longer
                                     hides the label beside it.

          --word-coverage <0-1>      Share of a block's words that must survive for the block to
                                     be shown. Default: 0.5. Short blocks are exempt when a
                                     substantial word survives -- "gl) SELECT" reads as three
                                     tokens and loses two to the glyph, and coverage alone cannot
                                     tell that apart from noise.

          --same-text-similarity <0-1>
                                     How alike two readings must be to count as the SAME text on
                                     screen. Default: 0.6, measured -- the same-position
                                     similarity distribution from a real session is empty between
                                     0.5 and 0.6. At or above it the translation already showing
                                     is kept instead of being replaced, which is what stops the
                                     overlay rewriting itself as OCR wobbles.

          --zoom <0.5-4>             How much the engine enlarges the region before recognising
                                     it. Default: 1. Game text measures 16-40 pixels tall, which
                                     looked like a reason to enlarge, but measurement found no
                                     consistent gain at 2x or 3x. Coordinates are mapped back
                                     automatically, so changing this does not move the overlay.

          --preprocess <mode>        off | greyscale | adaptive. Default: off.
                                     MEASURED, and off for a reason: on scenes matching the text
                                     sizes this game draws, the engine already averages 92-97 word
                                     confidence unaided, and an unconditional contrast stretch took
                                     that to 0 at the smallest size. "adaptive" stretches only
                                     frames whose range is genuinely narrow; "greyscale" just makes
                                     the engine's own thresholding deterministic.

          --debug-filter             Report every recognised paragraph and what the filter decided
                                     about it — kept or dropped, its confidence, and each merged
                                     line's own confidence — instead of only what survived. Use
                                     this to choose --min-confidence from real numbers: play the
                                     game, watch what a good subtitle scores and what a fade
                                     scores, and set the floor between them.

          --translate <text>         Translate one string with the configured provider and print
                                     the result, then exit. The standalone check for TRANS-012:
                                     no game, no OCR, no overlay - just the network path, so a
                                     translation problem can be told apart from a recognition one.
                                     Uses --language as the source and --target as the
                                     destination.

          --target <code>            Translation target language. Default: fas (Persian).

          --no-translate             Show recognised text as-is instead of translating it. The
                                     overlay then displays the game's own words, which is what
                                     you want when checking OCR quality or the confidence filter
                                     without the network in the way.

          --ocr-engine <name>        tesseract | windows | rapid. Default: windows.
                                     "windows" uses the recogniser built into Windows: measured
                                     about five times faster and better on small text, but it
                                     reports NO confidence, so the confidence half of the filter
                                     stands down for it (§O.6).
                                     "rapid" uses RapidOCR (PP-OCRv5 through ONNX Runtime): the
                                     only engine that read a subtitle over snow at all, and it
                                     does score every word — but about 660ms a frame against the
                                     Windows recogniser's 112 (§O.7).

          --no-dual-pass             Read each frame once, as captured. Faster, and blind to text
                                     whose background is nearly its own colour.

          --dual-pass                ON BY DEFAULT, except for --ocr-engine rapid, which reads
                                     that case unaided and would only pay twice for it.
                                     Read every frame TWICE: once as captured and once with the
                                     local background removed, then report what either pass found.
                                     Measured cause: a subtitle over snow read as fragments for
                                     seventeen seconds at 305ms a pass, then read perfectly at 91ms
                                     the moment it moved into shade. No single preparation wins on
                                     both kinds of scene, and the Windows recogniser is fast enough
                                     to read the frame twice and still beat one Tesseract pass.

          --ocr-threads <n>          Cap how many threads the OCR engine may use. Only RapidOCR
                                     consults it - Tesseract is single-threaded through MORT_CORE
                                     and the Windows recogniser is scheduled by the OS.
                                     Default: 2, confirmed on a real game - passes fell to
                                     400-1100ms and the game got noticeably smoother. Four threads
                                     to two cuts CPU time per frame from 4.30s to 2.72s for 6%
                                     more wall clock (§O.7.11).

          --probe-window <pid>       Ask whether that process's window can be captured directly,
                                     without the picker, and print what was found. Diagnostic for
                                     §O.7.15 — it exercises the same COM interop a real session
                                     uses, so a machine where that fails says so here.

          --auto-text-style          ON BY DEFAULT with --overlay/--capture. Each translation
                                     borrows the SIZE and COLOUR of the original on-screen text
                                     it replaces, sampled from the same pixels the engine OCR'd,
                                     instead of the fixed appearance a setting would otherwise
                                     apply everywhere (§O.7.18). The background box behind the
                                     text is unaffected either way.

          --no-auto-text-style       Always draw at the fixed appearance (30px, off-white) —
                                     the behaviour before §O.7.18. Compare the two on the same
                                     real game to judge whether the detected style reads better.

          --text-align <where>       center | right | left. Default: center. Where each
                                     translation sits inside the box drawn over the text it
                                     replaces (§O.7.22). Named for the edge you SEE it against —
                                     WPF's own alignment is relative to reading order and is the
                                     other way round, which is handled internally.

          --provider <name>          google | gemini | openai. Default: google. A keyed provider
                                     reads its key from the LORVEDEX_TRANSLATE_API_KEY environment
                                     variable - deliberately not an argument, because a command
                                     line is visible to every process on the machine (TRANS-012).

          --model <name>             Model for a keyed provider. Default: that provider's own.

          --base-url <url>           Endpoint for an OpenAI-compatible provider.

          --compare                  Run BOTH recognisers on the SAME captured frames and log
                                     them side by side: text, timing, and for Tesseract the word
                                     confidences. This is the measurement that decides which
                                     engine suits a real game, since everything so far was
                                     measured on rendered images. Pick the game window as usual;
                                     stop with Ctrl+C. No overlay and no translation - this mode
                                     exists to produce a log, not to play with.

          --serve                    Run as the IPC server and wait for the launcher to drive
                                     the session over the named pipe. This is how the agent is
                                     started in production. Exits when the launcher asks it to,
                                     or when the launcher disconnects.

          --verbose-engine           Let the OCR engine's own native trace through to the
                                     console. Suppressed by default so the agent's output stays
                                     clean; turn it on to see which stage a failure came from.

          --help                     Show this text.

        Exit codes: 0 ok, 1 bad arguments, 2 CPU lacks AVX2, 3 missing dependency,
                    4 engine init failed, 5 bad input image, 6 no text found, 7 OCR failed.
                    Any other non-zero value means the agent crashed rather than exited.
        """;

    /// <summary>
    /// Every rejected argument list gets this error, whatever the cause: an unknown flag, a
    /// missing, unparsable or out-of-range value, or no mode at all. A caller cannot tell from it
    /// which token failed. The getter-only property with an initializer hands back one shared
    /// instance.
    /// </summary>
    public static Error InvalidArguments { get; } =
        new("Agent.InvalidArguments", "آرگومان\u200Cهای ورودی معتبر نیستند.");

    /// <summary>
    /// Parse stops at the first problem and never skips a token. Repeating a flag overwrites its
    /// earlier value, so the last --language, --zoom or --region wins. A value flag takes the next
    /// token whatever it is, so '--target --no-translate' stores '--no-translate' as the target
    /// language. An empty array leaves the mode at None and fails after the loop.
    /// </summary>
    public static Result<AgentOptions> Parse(string[] args)
    {
        // A null array is a programming error rather than bad input, so it throws instead of
        // returning a failure Result.
        ArgumentNullException.ThrowIfNull(args);

        // None means no mode flag has been seen yet. It may only survive until the check after the
        // loop, which turns it into a failure.
        var mode = AgentMode.None;
        string? imagePath = null;
        var language = "eng";
        var saveDebug = false;
        var verbose = false;
        // These locals repeat the record's parameter defaults one by one. Parse passes every one
        // of them explicitly except StyleBrief, so the record's own defaults only apply when a
        // caller constructs it directly. A default changed in one place must be changed in the
        // other.
        var interval = 400;
        var selectRegion = false;
        NormalizedCaptureRegion? region = null;
        var dumpOcrInput = false;
        var showOverlay = false;
        var layout = false;
        var words = true;
        var minConfidence = TranslationSettings.DefaultMinConfidence;
        var keepConfidence = TranslationSettings.DefaultKeepConfidence;
        // Records whether --keep-confidence was given at all. After the loop an explicit keep
        // threshold is validated against the show threshold, while a default one is clamped to it
        // instead.
        var keepExplicit = false;
        var wordMinConfidence = TranslationSettings.DefaultWordMinConfidence;
        var minWordCoverage = TranslationSettings.DefaultMinWordCoverage;
        var sameTextSimilarity = TranslationSettings.DefaultSameTextSimilarity;
        var zoom = 1f;
        var preprocess = PreprocessMode.Off;
        var ocrEngine = TranslationOcrEngine.Windows;
        var localRadius = 24;
        var localGain = 3;
        var ocrThreads = 0; // 0 = let the engine decide; only RapidOCR honours it
        // Three states. Null means neither --dual-pass nor --no-dual-pass appeared, and the final
        // value is then derived from the chosen engine. True or false is the user's own choice and
        // overrides that derivation.
        bool? dualPassExplicit = null;
        var targetLanguage = "fas";
        var translate = true;
        string? textToTranslate = null;
        var debugFilter = false;
        var contentId = 0;
        var autoTextStyle = true;
        var textAlignment = TranslationTextAlignment.Center;
        var provider = TranslationProviderKind.GoogleFree;
        // The key is read before any argument is examined and no flag sets it, so this environment
        // variable is the only source. It is null when the variable is unset. The --help return
        // does not carry it.
        var apiKey = Environment.GetEnvironmentVariable(ApiKeyEnvironmentVariable);
        string? providerModel = null;
        string? providerBaseUrl = null;

        for (var i = 0; i < args.Length; i++)
        {
            // Matching is exact and case-sensitive: '--Help' or '--IMAGE' fall through to the
            // default case and fail the whole parse.
            switch (args[i])
            {
                // Returns at once, so tokens after it are never examined. '--help --bogus'
                // succeeds, while '--bogus --help' fails at '--bogus'. Only the language gathered
                // so far is carried; every other option takes the record's defaults.
                case "--help" or "-h" or "/?":
                    // Not an OCR run, and not an error: writing the usage text is the whole job.
                    return Result.Success(new AgentOptions(AgentMode.ShowHelp, null, language,
                        false, false));
                case "--check":
                    mode = AgentMode.Preflight;
                    break;
                case "--overlay":
                    // --overlay never clears another mode. After --capture, --check or --serve it
                    // only sets the overlay flag and leaves the mode alone. '--image a.png
                    // --overlay' promotes RecognizeImage to Overlay, and '--overlay --image a.png'
                    // keeps Overlay through the --image case.
                    showOverlay = true;
                    // Alongside --image it is the OCR-to-overlay path; alone, the still diagnostic.
                    if (mode is AgentMode.None or AgentMode.RecognizeImage)
                    {
                        mode = AgentMode.Overlay;
                    }
                    break;
                case "--capture":
                    // Replaces any earlier mode, Overlay included, but leaves showOverlay true.
                    // '--overlay --capture' and '--capture --overlay' therefore end in the same
                    // state: Capture mode with the overlay shown.
                    mode = AgentMode.Capture;
                    break;
                case "--select-region":
                    selectRegion = true;
                    break;
                case "--dump-ocr-input":
                    dumpOcrInput = true;
                    break;
                case "--layout":
                    layout = true;
                    break;
                case "--words":
                    // Restates the default so that whichever of --words and --no-words comes last
                    // on the line decides.
                    words = true;
                    break;
                case "--no-words":
                    words = false;
                    break;
                case "--region":
                    // The pre-increment moves i onto the value token, and the loop's own i++ then
                    // steps past it. If the flag is the last token, i reaches args.Length and the
                    // length test fails before args[i] is read. Every value-taking case below
                    // follows this pattern.
                    if (++i >= args.Length || !TryParseRegion(args[i], out var parsedRegion))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    // region is only assigned once TryParseRegion has accepted all four numbers,
                    // so a rejected value never replaces an earlier --region.
                    region = parsedRegion;
                    break;
                case "--serve":
                    mode = AgentMode.Serve;
                    break;
                case "--min-interval-ms":
                    // The value must be a whole number above zero: '0', '-5' and '400.5' all fail.
                    if (++i >= args.Length
                        || !int.TryParse(args[i], out interval) || interval <= 0)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--min-confidence":
                    // The invariant culture makes a value such as '72.5' mean the same on every
                    // system locale. Both bounds are inclusive, so 0 and 100 pass and 100.1 fails.
                    if (++i >= args.Length || !double.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out minConfidence) || minConfidence is < 0 or > 100)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--keep-confidence":
                    if (++i >= args.Length || !double.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out keepConfidence) || keepConfidence is < 0 or > 100)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    // Only a value that parsed marks the keep threshold explicit. Its comparison
                    // with the show threshold waits until after the loop, because --min-confidence
                    // may come later on the line.
                    keepExplicit = true;
                    break;
                case "--prepare-game":
                    // Takes no value. Like the other bare mode flags, it replaces whatever mode
                    // was set before it.
                    mode = AgentMode.PrepareGame;
                    break;
                case "--translate":
                    // Rejects an empty or all-whitespace string, so Translate mode always has text
                    // to send. The string is stored exactly as given, not trimmed.
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    // The mode is set only after the text passed, so a bad --translate leaves
                    // nothing half-applied before the failure return.
                    mode = AgentMode.Translate;
                    textToTranslate = args[i];
                    break;
                case "--target":
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    // Any non-blank token is stored as given; nothing here checks that it names a
                    // real language.
                    targetLanguage = args[i];
                    break;
                case "--no-translate":
                    // No flag turns this back on. --translate takes a string and switches to
                    // Translate mode instead.
                    translate = false;
                    break;
                case "--word-confidence":
                    // Same inclusive 0 to 100 range and invariant parsing as the paragraph
                    // thresholds, but this value applies to single words.
                    if (++i >= args.Length || !double.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out wordMinConfidence) || wordMinConfidence is < 0 or > 100)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--word-coverage":
                    // A share, not a percentage: '0.5' passes and '50' is rejected by the
                    // inclusive 0 to 1 range.
                    if (++i >= args.Length || !double.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out minWordCoverage) || minWordCoverage is < 0 or > 1)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--same-text-similarity":
                    // Also a 0 to 1 share: '0.6' is accepted and '60' fails.
                    if (++i >= args.Length || !double.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out sameTextSimilarity) || sameTextSimilarity is < 0 or > 1)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--zoom":
                    // Parsed as a float to match the field. The bounds are inclusive, so 0.5 and 4
                    // pass while 0.25 and 5 fail.
                    if (++i >= args.Length || !float.TryParse(
                            args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out zoom) || zoom is < 0.5f or > 4f)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--preprocess":
                    // Enum.TryParse with ignoreCase accepts any casing of a member name. A name
                    // that matches no member fails the whole parse rather than falling back to
                    // Off.
                    if (++i >= args.Length || !Enum.TryParse(args[i], ignoreCase: true, out preprocess))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--ocr-engine":
                    // The engine chosen here also decides the dual-pass default after the loop,
                    // whichever order the two flags appear in.
                    if (++i >= args.Length || !Enum.TryParse(args[i], ignoreCase: true, out ocrEngine))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--local-radius":
                    // Bounded both sides: zero would make the subtraction a no-op that still
                    // costs a second OCR pass, and something beyond a few hundred px would
                    // sample the textured scene itself — the problem it exists to avoid.
                    if (++i >= args.Length || !int.TryParse(args[i], out localRadius)
                     || localRadius is < 2 or > 200)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                // ocrThreads stays 0 when this flag is absent. Since the flag only accepts 1 to
                // 64, 0 always means not set.
                case "--ocr-threads":
                    // Anything above the machine only oversubscribes, and 64 is already far
                    // past any desktop CPU.
                    if (++i >= args.Length || !int.TryParse(args[i], out ocrThreads)
                     || ocrThreads is < 1 or > 64)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--local-gain":
                    // Inclusive range of 1 to 12: '0' and '13' fail, as does any non-integer.
                    if (++i >= args.Length || !int.TryParse(args[i], out localGain)
                     || localGain is < 1 or > 12)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--dual-pass":
                    // Only the explicit choice is recorded here; the engine-based default is
                    // applied after the loop. '--dual-pass --ocr-engine rapid' and '--ocr-engine
                    // rapid --dual-pass' both end with dual pass on.
                    dualPassExplicit = true;
                    break;
                case "--no-dual-pass":
                    dualPassExplicit = false;
                    break;
                case "--auto-text-style":
                    autoTextStyle = true;
                    break;
                case "--no-auto-text-style":
                    autoTextStyle = false;
                    break;
                case "--provider":
                    // TryParseProvider writes provider even when it fails, but this case returns
                    // before that value could be used.
                    if (++i >= args.Length || !TryParseProvider(args[i], out provider))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--model":
                    // Any non-blank token is accepted as a model name and stored untouched.
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    providerModel = args[i];
                    break;
                case "--base-url":
                    // Stored as given; nothing here checks that the token is a well-formed URL.
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    providerBaseUrl = args[i];
                    break;
                case "--text-align":
                    // Case-insensitive name match, as with the other enum flags. An unknown
                    // alignment fails rather than defaulting to Center.
                    if (++i >= args.Length || !Enum.TryParse(args[i], ignoreCase: true, out textAlignment))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--compare":
                    mode = AgentMode.Compare;
                    break;
                case "--probe-window":
                    // The mode is set before the value is checked, which cannot leak because a
                    // missing or bad value returns failure. The value is stored in contentId and
                    // must be above zero: '0' and '-1' fail.
                    mode = AgentMode.ProbeWindow;
                    if (++i >= args.Length || !int.TryParse(args[i], out contentId) || contentId <= 0)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    break;
                case "--debug-filter":
                    debugFilter = true;
                    break;
                case "--image":
                    // Unlike --language or --target, the next token is taken without a blank
                    // check. Whether the file exists is not examined here.
                    if (++i >= args.Length)
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    // Alongside --overlay it picks the still the overlay shows; alone, the mode.
                    if (mode is not AgentMode.Overlay)
                    {
                        // --image after any mode other than Overlay replaces it: '--capture
                        // --image a.png' ends in RecognizeImage, and so does '--check --image
                        // a.png'.
                        mode = AgentMode.RecognizeImage;
                    }
                    imagePath = args[i];
                    break;
                case "--language":
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]))
                    {
                        return Result.Failure<AgentOptions>(InvalidArguments);
                    }
                    language = args[i];
                    break;
                case "--debug-capture":
                    saveDebug = true;
                    break;
                case "--verbose-engine":
                    verbose = true;
                    break;
                default:
                    // An unknown token fails the parse, and so does a stray extra value such as a
                    // second path after --image.
                    return Result.Failure<AgentOptions>(InvalidArguments);
            }
        }

        // Runs after the loop so the two confidence flags can come in either order.
        // '--min-confidence 60 --keep-confidence 70' fails because 70 exceeds 60; equal values
        // pass.
        if (keepExplicit && keepConfidence > minConfidence)
        {
            // The keep threshold must not exceed the show threshold.
            return Result.Failure<AgentOptions>(InvalidArguments);
        }
        if (!keepExplicit)
        {
            // A default keep threshold is clamped rather than rejected. With '--min-confidence
            // 50', keep becomes the smaller of DefaultKeepConfidence and 50, so it is at most 50.
            // With '--min-confidence 0' it is at most 0.
            keepConfidence = Math.Min(TranslationSettings.DefaultKeepConfidence, minConfidence);
        }

        // Flags that only tune a run, such as '--zoom 2' on its own, leave the mode at None and
        // fail here. --help never reaches this point, because it returned earlier.
        if (mode == AgentMode.None)
        {
            return Result.Failure<AgentOptions>(InvalidArguments);
        }

        // The arguments are positional and must follow the record's parameter order exactly.
        // Neighbours such as the five confidence and share doubles, or the strings near the end,
        // share a type, so a swap would still compile. StyleBrief is not passed and keeps its null
        // default.
        return Result.Success(new AgentOptions(mode, imagePath, language, saveDebug, verbose,
            interval, selectRegion, region, dumpOcrInput, showOverlay, layout, words,
            minConfidence, keepConfidence, wordMinConfidence, minWordCoverage,
            sameTextSimilarity, zoom, preprocess, ocrEngine, localRadius, localGain, ocrThreads,
            dualPassExplicit
                ?? !(ocrEngine is TranslationOcrEngine.Rapid),
            targetLanguage,
            translate, textToTranslate, debugFilter, contentId, autoTextStyle, textAlignment,
            provider, apiKey, providerModel, providerBaseUrl));
    }

    /// <summary>
    /// <c>google</c>, <c>gemini</c>, <c>openai</c> or <c>gapgpt</c>, plus the obvious aliases.
    /// Anything else is an error rather than a silent fallback to Google.
    /// </summary>
    private static bool TryParseProvider(string value, out TranslationProviderKind provider)
    {
        // The value is trimmed and lower-cased with the invariant culture, so ' Gemini ' and
        // 'OPENAI' both match. Spelling must otherwise be exact, so 'open-ai' fails.
        switch (value.Trim().ToLowerInvariant())
        {
            case "google" or "google-free" or "googlefree":
                provider = TranslationProviderKind.GoogleFree;
                return true;
            case "gemini":
                provider = TranslationProviderKind.Gemini;
                return true;
            case "openai" or "gpt":
                provider = TranslationProviderKind.OpenAi;
                return true;
            // Both the full name and the short form map to the same provider kind.
            case "gapgpt" or "gap":
                provider = TranslationProviderKind.GapGpt;
                return true;
            default:
                // An out parameter must be assigned on every path. GoogleFree carries no meaning
                // here because false is returned, and the caller then fails the parse.
                provider = TranslationProviderKind.GoogleFree;
                return false;
        }
    }

    /// <summary>
    /// <c>LEFT,TOP,WIDTH,HEIGHT</c>, each a percentage of the selected window — the same unit the
    /// agent works in everywhere. Deliberately percentages and not pixels: a crop measured in
    /// pixels names a place inside one particular window and is wrong the moment the window
    /// moves or resizes.
    /// </summary>
    private static bool TryParseRegion(string value, out NormalizedCaptureRegion region)
    {
        // null! only satisfies the out-parameter rule on the failure paths. Parse reads region
        // only when the method returns true.
        region = null!;
        // Exactly four comma-separated parts are required: '19,66,59' and '19,66,59,30,1' both
        // fail. Because the comma is the separator, no part can use a decimal comma.
        var parts = value.Split(',');
        if (parts.Length != 4)
        {
            return false;
        }
        var numbers = new double[4];
        for (var i = 0; i < 4; i++)
        {
            // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
            // exponent, so '19, 66, 59, 30' parses. Any part that fails rejects the whole region.
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out numbers[i]))
            {
                return false;
            }
        }
        // Converts percentages to fractions of the window: '19,66,59,30' becomes left 0.19, top
        // 0.66, width 0.59 and height 0.30.
        var left = numbers[0] / 100;
        var top = numbers[1] / 100;
        var width = numbers[2] / 100;
        var height = numbers[3] / 100;
        // The origin may be 0 but the size must be positive. The far edges may reach 1.0001 rather
        // than exactly 1, so percentages that add to 100 but land a hair above 1 after division
        // still pass. In the example, 0.19 + 0.59 = 0.78 and 0.66 + 0.30 = 0.96, while
        // '50,0,60,10' fails at 0.5 + 0.6 = 1.1.
        if (left < 0 || top < 0 || width <= 0 || height <= 0
            || left + width > 1.0001 || top + height > 1.0001)
        {
            // Outside the window is not a smaller region, it is a different one.
            return false;
        }
        // Only a region that passed every bound is built, and it is given fractions, never the raw
        // percentages.
        region = new NormalizedCaptureRegion(left, top, width, height);
        return true;
    }
}
