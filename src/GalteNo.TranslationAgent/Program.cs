using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Imaging;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Overlay;
using GalteNo.TranslationAgent.Translation;
using GalteNo.TranslationIpc;
using Windows.Graphics;

namespace GalteNo.TranslationAgent;

/// <summary>
/// Entry point of the standalone OCR agent. <c>--check</c> runs the pre-flight; <c>--image</c>
/// recognises a single file; the other modes capture, compare, translate or serve the launcher.
/// </summary>
internal static class Program
{
    /// <summary>
    /// What the manual overlay test puts on screen, <c>--overlay</c> without <c>--image</c>.
    /// </summary>
    private const string SampleText =
        "سلام! این یک متن آزمایشی فارسی است.\n" +
        "می\u200Cتوانیم روی بازی بنویسیم؟ ۱۲۳۴۵ — بله (۳ از ۵)";

    /// <summary>
    /// Read only by RunPrepareGame: the first variable carries the system prompt and the second the
    /// question. Both must hold non-blank text, or that mode returns 1 before any provider is
    /// built. They are internal, so other types in this assembly can refer to the same names.
    /// </summary>
    internal const string PrepareSystemVariable = "LORVEDEX_PREPARE_SYSTEM";
    internal const string PrepareQuestionVariable = "LORVEDEX_PREPARE_QUESTION";

    /// <remarks>
    /// Process arguments are read once, here, and nowhere else. Everything downstream receives
    /// a parsed <see cref="AgentOptions"/>.
    /// </remarks>
    [STAThread]
    private static int Main(string[] args)
    {
        // Called before anything in Main writes to the console, so every message that follows,
        // including a parse error and the usage text, goes out through whatever console this call
        // leaves in place.
        ConsoleHost.TryAttachToParent();

        // Before anything else opens a file: every relative path below — engine, language
        // data, OCR debug captures, ocr-input-dumps — is resolved against the working directory.
        AgentPaths.PinWorkingDirectory();

        // The only place args is read. A failed parse never reaches the mode switch: the error
        // message and then the full usage text go to stderr, and the process exits with
        // InvalidArguments, which the usage text lists as 1.
        var parsed = AgentOptions.Parse(args);
        if (parsed.IsFailure)
        {
            Console.Error.WriteLine(parsed.Error.Message);
            Console.Error.WriteLine();
            // This literal repeats the text ShowHelp prints to stdout. The two are separate
            // strings, so an edit to one does not reach the other.
            Console.Error.WriteLine(
                """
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
                """);
            return (int)AgentExitCode.InvalidArguments;
        }

        // From here on the options are parsed and known; each mode method receives the whole
        // object and reads only the fields it needs.
        var options = parsed.Value;

        // Each arm returns its mode's own exit code, which Main returns as the process exit code.
        // The discard arm maps any AgentMode value without a case here to InvalidArguments rather
        // than throwing, so a mode added to the enum but not to this switch exits with 1.
        return options.Mode switch
        {
            AgentMode.ShowHelp => ShowHelp(),
            AgentMode.Preflight => RunPreflight(options),
            AgentMode.RecognizeImage => RecognizeImage(options),
            AgentMode.Overlay => RunOverlay(options),
            AgentMode.Capture => RunCapture(options),
            AgentMode.Serve => RunServe(options),
            AgentMode.Translate => RunTranslate(options),
            AgentMode.PrepareGame => RunPrepareGame(options),
            AgentMode.Compare => RunCompare(options),
            AgentMode.ProbeWindow => ProbeWindow(options),
            _ => (int)AgentExitCode.InvalidArguments,
        };
    }

    /// <summary>
    /// Production entry: run as the IPC server and let the launcher drive the session over the
    /// named pipe.
    /// </summary>
    private static int RunServe(AgentOptions options)
    {
        // One agent per game session. Exit code 8 tells the launcher another one is running.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        // The guard is held by the using declaration for the whole method and released when
        // RunServe returns, after app.Run has ended. A second instance returns the literal 8
        // without ever building the Application or the session host; the other guarded modes
        // return the same 8.
        if (!singleInstance.IsOwner)
        {
            Console.Error.WriteLine("یک نمونه‌ی دیگر از Agent در حال اجراست.");
            return 8;
        }

        // Built here rather than by the project's auto-generated Main, so the explicit
        // ShutdownMode is load-bearing: without it the application exits the moment its
        // (invisible) window closes.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Written only inside the background task, before its finally block shuts the dispatcher
        // down, so the value is already set when app.Run returns and this method reads it.
        var exitCode = 0;

        // The session runs on a thread-pool task started from Startup, so the dispatcher thread
        // stays free to pump its message loop while the session runs. The Task is discarded; its
        // errors are handled inside the lambda rather than observed here.
        app.Startup += (_, _) => _ = Task.Run(async () =>
        {
            try
            {
                // await using disposes the host asynchronously as soon as RunAsync completes or
                // throws, which happens before the catch or finally below runs.
                await using var host = new AgentSessionHost(app, options.VerboseEngine);
                await host.RunAsync().ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // Only IOException, which pipe streams raise when the connection breaks, is turned
                // into an exit code here; it is reported under OcrFailed, which the usage text
                // lists as 7. Any other exception leaves exitCode at 0.
                Console.Error.WriteLine("خطای ارتباط: " + ex.Message);
                exitCode = (int)AgentExitCode.OcrFailed;
            }
            finally
            {
                // Application is a DispatcherObject, so Shutdown has to run on the dispatcher
                // thread, and Invoke marshals it there from this pool thread. Being in finally, it
                // runs whether the session finished, hit an IOException or threw anything else, so
                // app.Run below always returns once the session is over.
                app.Dispatcher.Invoke(app.Shutdown);
            }
        });

        // Blocks the STA main thread in the message loop. With OnExplicitShutdown set, only the
        // Shutdown call marshalled from the background task ends it.
        app.Run();
        return exitCode;
    }

    /// <summary>
    /// Translate one string with the configured provider and print it - the standalone check for
    /// TRANS-012. Nothing captures, recognises, or reaches the overlay, so a translation problem
    /// can be told apart from a recognition one, and a key can be verified without launching a game.
    /// </summary>
    private static int RunTranslate(AgentOptions options)
    {
        // The factory reports problems as a Result rather than throwing; a failure is printed with
        // its code and message, and the mode exits with 1 before any text is sent.
        var built = TranslationProviderFactory.Create(options.Provider, options.ApiKey, options.ProviderModel, options.ProviderBaseUrl);

        if (built.IsFailure)
        {
            Console.Error.WriteLine($"result  : {built.Error.Code} - {built.Error.Message}");
            return 1;
        }

        var provider = built.Value;

        // The provider may or may not implement IDisposable: the as-cast yields null when it does
        // not, and using on a null resource does nothing, so one block covers both kinds of
        // provider.
        using (provider as IDisposable)
        {
            // Both codes are converted through LanguageCodes and printed, so the source and target
            // pair the provider actually receives is visible rather than the raw --language and
            // --target values.
            var source = LanguageCodes.ToApiCode(options.Language);
            var target = LanguageCodes.ToApiCode(options.TargetLanguage);

            Console.WriteLine($"provider       : {provider.ProviderId}");
            Console.WriteLine($"languages      : {source} -> {target}");
            Console.WriteLine();

            // Protect and restore run here too: this path talks to a provider directly and
            // would otherwise send the raw key prompts.
            var protectedText = KeyPromptProtector.Protect(options.TextToTranslate, out var markers);

            // The timer brackets only the provider call, so the printed figure is provider and
            // network time, not protection or console output. The call is blocked on synchronously
            // because this mode has no message loop to keep responsive.
            var started = DateTime.UtcNow;
            var result = provider.TranslateAsync(protectedText, source, target).GetAwaiter().GetResult();
            var elapsed = DateTime.UtcNow - started;

            Console.WriteLine($"source  ({elapsed.TotalMilliseconds:F0} ms): {options.TextToTranslate}");

            // Printed only when Protect substituted something: it lists the markers and the exact
            // string that went to the provider, so a garbled result can be traced back to the
            // protected text.
            if (markers.Count > 0)
                Console.WriteLine($"prompts : {string.Join(", ", markers)}  (sent as {protectedText})");

            // A provider failure reuses OcrFailed (7 in the usage text) even though nothing was
            // recognised; there is no separate exit code for a translation error in this mode.
            if (result.IsFailure)
            {
                Console.Error.WriteLine($"result  : {result.Error.Code} - {result.Error.Message}");
                return (int)AgentExitCode.OcrFailed;
            }

            // Restore needs the same markers list Protect produced, because the provider only ever
            // saw the substitutes; the restored text is what gets printed, not the raw provider
            // output.
            Console.WriteLine($"result  : {KeyPromptProtector.Restore(result.Value, markers)}");
            return (int)AgentExitCode.Success;
        }
    }

    /// <summary>
    /// A child agent the launcher started because the game needs to be prepared. It asks the
    /// configured model one question, taken from the environment, and prints the answer as one
    /// base64 line the launcher reads from stdout.
    /// </summary>
    private static int RunPrepareGame(AgentOptions options)
    {
        // The prompt and its system text come only from these two variables, not from the command
        // line; the provider, key, model and base URL still come from the parsed options.
        var system = Environment.GetEnvironmentVariable(PrepareSystemVariable);
        var question = Environment.GetEnvironmentVariable(PrepareQuestionVariable);

        // Checked before the provider is built, so a missing question or system prompt fails with
        // 1 without touching the key or the network.
        if (string.IsNullOrWhiteSpace(system) || string.IsNullOrWhiteSpace(question))
        {
            Console.Error.WriteLine("result  : Prepare.NoQuestion - پرسشی برای آماده‌سازی داده نشد.");
            return 1;
        }

        var built = TranslationProviderFactory.Create(options.Provider, options.ApiKey, options.ProviderModel, options.ProviderBaseUrl);

        if (built.IsFailure)
        {
            Console.Error.WriteLine($"result  : {built.Error.Code} - {built.Error.Message}");
            return 1;
        }

        using (built.Value as IDisposable)
        {
            // Only an LlmTranslationProviderBase offers PromptAsync, Research and
            // SetAttemptTimeout. A provider that is not one is still disposed by the enclosing
            // using when the method returns 1 here.
            if (built.Value is not LlmTranslationProviderBase model)
            {
                Console.Error.WriteLine("result  : Prepare.NotAModel - آماده‌سازی فقط با موتور هوش مصنوعی ممکن است.");
                return 1;
            }

            // The engine's own toggles, raised for this one call only. A brief is one large
            // answer, not thirty small ones - 75 seconds before the second try, because a model
            // asked to recall game knowledge may need over a minute.
            model.Research = true;
            // These settings are changed on this one instance, which is created for this process
            // and disposed at the end of the block, so no other provider sees the raised timeout
            // or Research flag.
            model.SetAttemptTimeout(TimeSpan.FromSeconds(75));

            // The question is passed as the prompt and the system text as the second argument. The
            // call is blocked on synchronously; this mode runs no dispatcher.
            var result = model.PromptAsync(question, system).GetAwaiter().GetResult();

            if (result.IsFailure)
            {
                Console.Error.WriteLine($"result  : {result.Error.Code} - {result.Error.Message}");
                return (int)AgentExitCode.OcrFailed;
            }

            // Read after the call so the figures include this request. Only the first entry Take
            // returns is printed, and the line is left out entirely when there is none.
            if (UsageMeter.Take().FirstOrDefault() is { } usage)
                Console.WriteLine($"usage : {usage.Requests} {usage.Tokens} {usage.Characters}");

            // The answer is UTF-8 encoded and then base64 encoded, so any line breaks or non-ASCII
            // text in it still arrive as a single stdout line behind a fixed prefix the reading
            // process can look for.
            Console.WriteLine("result-b64 : " + Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Value)));
            return (int)AgentExitCode.Success;
        }
    }

    /// <summary>
    /// The single-engine modes build their engine through this one call, so --ocr-engine and its
    /// related options are interpreted in one place; RunCompare does not use it and constructs all
    /// three engines itself.
    /// </summary>
    private static IOcrEngine CreateEngine(AgentOptions options) => AgentEngineFactory.Create(options);

    /// <summary>
    /// Run the three recognisers on the SAME captured frames, side by side, so the difference that
    /// matters - which one actually suits a live, constantly-changing game - can be measured on
    /// real captures rather than rendered images.
    /// </summary>
    /// <remarks>
    /// It prints rather than overlays on purpose, and translates nothing: this mode exists to
    /// produce a log.
    /// </remarks>
    private static int RunCompare(AgentOptions options)
    {
        // Same guard as the other interactive modes: a second agent returns 8 before any engine is
        // loaded.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        if (!singleInstance.IsOwner)
        {
            Console.Error.WriteLine("یک نمونه‌ی دیگر از Agent در حال اجراست.");
            return 8;
        }

        // All three engines are constructed unconditionally and disposed when RunCompare returns,
        // including any whose initialisation failed.
        using var tesseract = new MortCoreOcrEngine();
        using var windows = new WindowsOcrEngine();
        using var rapid = new RapidOcrEngine();

        // One options object is shared by all three engines, so they receive the same language,
        // zoom and preprocessing. Debug captures are forced off, and the sixth and seventh
        // arguments are the fixed values 24 and 3 where the other modes pass options.LocalRadius
        // and options.LocalGain.
        var offer = new OcrEngineOptions(
            options.Language,
            Array.Empty<OcrAreaDefinition>(),
            options.ZoomFactor,
            false,
            options.Preprocess,
            24,
            3,
            options.OcrThreads);
        // The three initialisations are independent: a failure in one leaves the others usable,
        // and each result is printed on its own line below.
        var tess = tesseract.Initialize(offer);
        var win = windows.Initialize(offer);
        var rap = rapid.Initialize(offer);

        Console.WriteLine("tesseract      : " + (tess.IsSuccess ? "ready" : tess.Error.Message));
        // ResolvedLanguage is read only when initialisation succeeded; on failure the error
        // message is printed in its place.
        Console.WriteLine("windows ocr    : " + (win.IsSuccess ? $"ready ({windows.ResolvedLanguage})" : win.Error.Message));
        Console.WriteLine("rapid ocr      : " + (rap.IsSuccess ? "ready" : rap.Error.Message));

        ComparedEngine[] engines =
        [
            new ComparedEngine("tesseract", tesseract, tess.IsSuccess),
            new ComparedEngine("windows  ", windows, win.IsSuccess),
            new ComparedEngine("rapid    ", rapid, rap.IsSuccess),
        ];

        // The mode carries on while at least one engine is ready. Only when all three failed does
        // it exit with EngineInitializationFailed, before any window, Application or capture
        // exists.
        if (engines.All(e => !e.Ready))
            return (int)AgentExitCode.EngineInitializationFailed;

        // OnExplicitShutdown keeps the hidden owner window from deciding the loop's lifetime; only
        // Shutdown from an error path or from Ctrl+C ends it.
        var app = new Application
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown,
        };

        var exitCode = (int)AgentExitCode.Success;
        // Assigned inside Startup and read after app.Run returns, so the capture is stopped on the
        // main thread once the loop has exited. It stays null when Startup failed before creating
        // it, and the stop below is then skipped.
        GameWindowCaptureService? capture = null;
        // Counts successful snapshots only; it is incremented on the comparison loop's thread and
        // used to number the log entries.
        var passes = 0;

        // Owns the handle the capture picker needs.
        var ownerWindow = new Window
        {
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            Width = 0,
            Height = 0,
            Left = -10_000,
            Top = -10_000,
            Title = "میزبان",
        };

        // Started in Startup rather than before Run(): an error must still be able to shut
        // the dispatcher down, and that requires the dispatcher to be running first.
        app.Startup += async (_, _) =>
        {
            try
            {
                // Shown here, on the dispatcher thread, so EnsureHandle returns a real window
                // handle for the picker. The window is zero-sized, placed at -10000,-10000 and
                // kept out of the taskbar, so it never appears on screen.
                ownerWindow.Show();
                var owner = new WindowInteropHelper(ownerWindow).EnsureHandle();

                // The Tesseract engine satisfies the service's constructor, but this mode never
                // calls BeginRecognition: frames come only from CaptureSnapshotAsync, and every
                // engine reads them through ComparePass.
                capture = new GameWindowCaptureService(tesseract, TimeSpan.FromMilliseconds(options.MinIntervalMs));

                // ConfigureAwait(true) resumes on the dispatcher thread, which the region
                // selector's modal dialog and the shutdown calls below rely on.
                var consent = await capture.StartAsync(owner).ConfigureAwait(true);

                if (consent.IsFailure)
                {
                    Console.Error.WriteLine(consent.Error.Message);
                    exitCode = (int)AgentExitCode.OcrFailed;
                    app.Dispatcher.Invoke(app.Shutdown);
                    return;
                }

                // Unlike RunCapture, an interactive selection here replaces an explicit --region.
                // When the selector returns nothing, the --region value, or else the whole window,
                // is kept and the run continues.
                var region = options.Region ?? NormalizedCaptureRegion.Full;

                if (options.SelectRegion)
                {
                    var selection = await SelectRegionAsync(capture).ConfigureAwait(true);

                    if (selection is { } chosen)
                    {
                        region = chosen.Region;
                        Console.WriteLine(chosen.CoordinateDiagnostics);
                    }
                }

                Console.WriteLine("capturing      : " + capture.CapturedWindowName);
                Console.WriteLine("region         : " + (region.IsFull ? "whole window" : $"{region.Width:P0} x {region.Height:P0}"));
                Console.WriteLine($"min interval   : {options.MinIntervalMs} ms");
                Console.WriteLine("stop with      : Ctrl+C");
                Console.WriteLine();

                // The comparison loop runs on a pool thread so the dispatcher stays free to handle
                // Ctrl+C. It has no exit condition of its own: it ends only when the process does,
                // after app.Run returns and Main returns its exit code.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        // Each iteration waits up to two seconds for a frame. A failed or
                        // timed-out snapshot is skipped without a log line and does not advance
                        // the pass number.
                        var snapshot = await capture.CaptureSnapshotAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                        if (snapshot.IsSuccess)
                            ComparePass(++passes, snapshot.Value, region, engines);

                        // The delay starts only after every engine has finished, so the spacing
                        // between passes is the engines' combined time plus MinIntervalMs: engines
                        // taking 800 ms together at the default 400 ms give roughly one pass every
                        // 1.2 seconds, plus the snapshot wait.
                        await Task.Delay(options.MinIntervalMs).ConfigureAwait(false);
                    }
                });
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
                // Only COMException and InvalidOperationException raised while starting the
                // capture or selecting a region are caught here; they are printed, set OcrFailed
                // and end the message loop.
                Console.Error.WriteLine(ex.Message);
                exitCode = (int)AgentExitCode.OcrFailed;
                app.Dispatcher.Invoke(app.Shutdown);
            }
        };

        // Ctrl+C shuts the application down so the capture is stopped below, rather than
        // taking the host down with the engine still running.
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops the runtime from terminating the process immediately, so
            // control returns through app.Run and the capture is stopped below.
            e.Cancel = true;
            try
            {
                // This handler runs on a thread the runtime supplies, not the dispatcher, so
                // Shutdown is queued with InvokeAsync instead of being called directly.
                app.Dispatcher.InvokeAsync(app.Shutdown);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
            {
                // The dispatcher is already gone; the app is shutting down on its own.
            }
        };

        app.Run();

        // Runs on the main thread after the loop has ended and blocks until the capture has
        // stopped; when Startup failed before creating the service, there is nothing to stop.
        capture?.StopAsync().GetAwaiter().GetResult();

        return exitCode;
    }

    /// <summary>
    /// One pass per engine on the same frame, reported together.
    /// </summary>
    /// <remarks>
    /// The frame's own pixel buffer is cloned for each engine rather than shared.
    /// </remarks>
    private static void ComparePass(int pass, CapturedFrame captured, NormalizedCaptureRegion region, IReadOnlyList<ComparedEngine> engines)
    {
        // Each engine gets its own copy of the captured pixels, so anything one engine does to its
        // input buffer cannot change what the next engine reads from the same frame.
        static OcrFrame Frame(CapturedFrame frame)
            => new((byte[])frame.Pixels.Clone(), frame.Width, frame.Height);

        void Report(string label, IOcrEngine engine, OcrFrame frame, bool showConfidence)
        {
            // Every engine is asked for word-level results, so all three go through the same path;
            // Elapsed, printed below, is the engine's own timing of this one call.
            var read = engine.RecognizeWithWords(frame);

            if (read.IsFailure)
            {
                // Said rather than summarised into the other engine's line, because "only
                // one engine read it" is itself part of what this comparison exists to see.
                Console.WriteLine($"  {label} : FAILED {read.Error.Code}");
                return;
            }

            var outcome = read.Value;
            // The width specifiers pad the timing to four characters, and the word confidences
            // below to five, so the columns line up across engines in the log.
            Console.WriteLine($"  {label} : {outcome.Elapsed.TotalMilliseconds,4:F0} ms  {outcome.Blocks.Count} blocks");

            foreach (var block in outcome.Blocks)
            {
                Console.WriteLine($"      ({block.Left},{block.Top}) {block.Width}x{block.Height}  \"{block.Text}\"");

                // Per-word confidences are listed only for engines that report confidence; for the
                // others, the log shows just each block's box and text.
                if (showConfidence)
                    foreach (var word in block.Words)
                        Console.WriteLine($"          conf={word.Confidence,5:F1}  \"{word.Text}\"");
            }
        }

        // Local wall-clock time to the millisecond, so each pass can be lined up against what was
        // on screen at that moment.
        var stamp = $"[{DateTime.Now:HH:mm:ss.fff}] pass {pass}";
        Console.WriteLine($"{stamp}  frame {captured.Width}x{captured.Height}");

        // Engines run one after another in array order on the same thread, so their timings never
        // overlap. An engine whose initialisation failed is skipped without any line.
        foreach (var engine in engines)
            if (engine.Ready)
                Report(engine.Label, engine.Engine, Frame(captured), engine.Engine.ReportsConfidence);

        Console.WriteLine();
    }

    /// <summary>
    /// One recogniser compared against the others: its log label, the engine itself, and whether
    /// its initialisation succeeded — a disabled engine is reported rather than silently absent.
    /// </summary>
    private sealed record ComparedEngine(string Label, IOcrEngine Engine, bool Ready);

    /// <summary>
    /// Runs <see cref="CaptureConsent.TryCreateForWindow"/> against one PROCESS, the way a launcher
    /// session would: find the window the process created, call the factory, print what happened.
    /// </summary>
    private static int ProbeWindow(AgentOptions options)
    {
        // In this mode ContentId carries the process id given with --probe-window.
        var processId = options.ContentId;

        // Called before the window is located or measured, so everything below runs under the DPI
        // awareness this call sets.
        GameWindowGeometry.EnsureSystemDpiAware();

        Console.WriteLine($"process        : {processId}");
        // Prints how many processes the locator searches for this id: the process itself and its
        // descendants.
        Console.WriteLine($"processes      : {GameWindowLocator.CountSearchedProcesses(processId)} searched (the process and its descendants)");

        var window = GameWindowLocator.FindMainWindow(processId);

        // A zero handle means no window was found in the process or its descendants; the probe
        // exits with InvalidInput, 5 in the usage text.
        if (window == 0)
        {
            Console.Error.WriteLine("window         : NOT FOUND — a session would fall back to the picker.");
            return (int)AgentExitCode.InvalidInput;
        }

        Console.WriteLine($"window         : 0x{window:X}");

        // The same factory a real session uses to skip the picker. Null means it produced no
        // capture item, and LastFailure, when set, carries the reason printed below.
        var item = CaptureConsent.TryCreateForWindow(window);

        if (item is null)
        {
            Console.Error.WriteLine("capturable     : NO — a session would fall back to the picker.");
            Console.Error.WriteLine("reason         : " + (CaptureConsent.LastFailure ?? "the factory returned nothing"));
            return (int)AgentExitCode.OcrFailed;
        }

        // The item's own size is printed and then handed to Describe, so the geometry report can
        // be compared against what capture would actually deliver.
        Console.WriteLine($"capturable     : YES — \"{item.DisplayName}\" {item.Size.Width}x{item.Size.Height}");

        Console.WriteLine("geometry       :");
        Console.WriteLine(GameWindowGeometry.Describe(window, item.Size.Width, item.Size.Height));
        Console.WriteLine("result         : the picker can be skipped for this process.");
        return (int)AgentExitCode.Success;
    }

    /// <summary>
    /// Writes to stdout and exits with 0, unlike the parse-failure path in Main, which writes the
    /// same text to stderr and exits with 1.
    /// </summary>
    private static int ShowHelp()
    {
        // The same text as the parse-failure message in Main; the two literals are kept
        // separately, so an edit to one does not reach the other.
        Console.WriteLine(
            """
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
            """);

        return (int)AgentExitCode.Success;
    }

    private static int RunPreflight(AgentOptions options)
    {
        // Both paths come from AgentPaths, which resolves against the directory pinned at
        // start-up. Only File.Exists is called, so nothing here loads the engine itself.
        var enginePath = AgentPaths.EnginePath;
        var dataPath = AgentPaths.LanguageDataPath(options.Language);
        // Avx2.IsSupported reports whether AVX2 instructions can be used in this process on this
        // machine.
        var cpu = Avx2.IsSupported;
        var engine = File.Exists(enginePath);
        var data = File.Exists(dataPath);

        static string Yes(bool value) => value ? "yes" : "NO";

        // All four lines are printed before any verdict, so a failing run still shows the result
        // of every check.
        Console.WriteLine($"base directory : {AgentPaths.BaseDirectory}");
        Console.WriteLine($"AVX2 supported : {Yes(cpu)}");
        Console.WriteLine($"OCR engine     : {Yes(engine)}  ({enginePath})");
        Console.WriteLine($"language data  : {Yes(data)}  ({dataPath})");

        // The checks decide in a fixed order and the first failure sets the code: a CPU without
        // AVX2 gives 2 even when files are missing too.
        if (!cpu)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine(OcrErrors.CpuNotSupported.Message);
            return (int)AgentExitCode.CpuNotSupported;
        }

        // When both files are missing, engine is false and EngineMissing is reported;
        // LanguageDataMissing is chosen only when the engine exists and the data does not. Either
        // way the code is MissingDependency, 3 in the usage text.
        if (!engine || !data)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine((engine ? OcrErrors.LanguageDataMissing : OcrErrors.EngineMissing).Message);
            return (int)AgentExitCode.MissingDependency;
        }

        Console.WriteLine();
        Console.WriteLine("ready");
        return (int)AgentExitCode.Success;
    }

    private static int RecognizeImage(AgentOptions options)
    {
        // Uses the two-output overload, discarding the layout outcome and image size that only the
        // overlay needs.
        var exit = RecognizeToText(options, out var text);

        // With no text the blank result is still printed, since exit code 6 already carries the
        // verdict. Load, initialisation and recognition failures print nothing here; their
        // messages have already gone to stderr.
        if (exit == AgentExitCode.Success || exit == AgentExitCode.NoTextRecognized)
        {
            Console.WriteLine();
            Console.WriteLine(text);
        }

        return (int)exit;
    }

    private static int RunOverlay(AgentOptions options)
    {
        // Refused rather than queued behind the game's own instance. This is a path a user
        // can reach interactively, not only the launcher.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        if (!singleInstance.IsOwner)
        {
            Console.Error.WriteLine("یک نمونه‌ی دیگر از Agent در حال اجراست.");
            return 8;
        }

        // Defaults for the case without --image: the sample text and no blocks, which sends the
        // method to the anchored bar further down.
        var text = SampleText;
        IReadOnlyList<RecognizedTextBlock> blocks = Array.Empty<RecognizedTextBlock>();
        var imageWidth = 0;
        var imageHeight = 0;

        if (options.ImagePath is not null)
        {
            // Reuses the real OCR path rather than faking it: the overlay should show what
            // the recogniser actually read from the image.
            var recognized = RecognizeToText(options, out var recognizedText, out var outcome, out var size);

            // Any failure other than no text ends the mode with that code before WPF starts; no
            // text still opens the overlay with the empty result.
            if (recognized != AgentExitCode.Success && recognized != AgentExitCode.NoTextRecognized)
                return (int)recognized;

            text = recognizedText;
            // The outcome is null-guarded so an absent outcome yields an empty list rather than an
            // exception; the size comes from the same call, so both describe the same frame.
            blocks = outcome?.Blocks ?? Array.Empty<RecognizedTextBlock>();
            (imageWidth, imageHeight) = size;
        }

        // A dedicated Application: nothing else would own the window's lifetime.
        var app = new Application
        {
            ShutdownMode = ShutdownMode.OnLastWindowClose,
        };

        // The overlay is created with diagnostics shown, and that same window is used by both
        // branches below.
        var window = new OverlayWindow(showDiagnostics: true);

        // Position each text over the place it was read from when the engine reported a layout.
        if (blocks.Count > 0 && imageWidth > 0 && imageHeight > 0)
            return RunOverlayWithBlocks(app, window, blocks, imageWidth, imageHeight);

        // Sized and placed explicitly, so this test overlay covers a bar rather than the screen.
        window.SetArea(
            SystemParameters.PrimaryScreenWidth * 0.10,
            SystemParameters.PrimaryScreenHeight * 0.72,
            SystemParameters.PrimaryScreenWidth * 0.80,
            SystemParameters.PrimaryScreenHeight * 0.18);
        // Off-white 0xF5F5EE on a transparent background at size 30, the fixed appearance the
        // usage text gives for --no-auto-text-style. For a 1920x1080 DIU screen the bar above sits
        // at 192,777.6 and measures 1536x194.4.
        window.SetAppearance(System.Windows.Media.Color.FromRgb(0xF5, 0xF5, 0xEE), System.Windows.Media.Colors.Transparent, 30);
        window.SetText(text);
        window.Show();

        // The hotkey closes the window, and OnLastWindowClose turns that close into the end of
        // app.Run; the registration is released when the method returns.
        using var quitHotkey = QuitHotkey.Register(window, window.Close);

        Console.WriteLine($"overlay shown  : {window.Left:F0},{window.Top:F0} {window.Width:F0}x{window.Height:F0} (DIU)");
        // StylesApplied false means the window style write failed, so the click-through status
        // printed beside it may not reflect the actual window; the note makes that visible.
        Console.WriteLine($"click-through  : {(window.IsClickThrough ? "on" : "off")}{(window.StylesApplied ? string.Empty : "  (STYLE WRITE FAILED)")}");
        Console.WriteLine(quitHotkey.IsRegistered
            ? "close with     : Ctrl+Alt+Q"
            : "close with     : Task Manager (Ctrl+Alt+Q could not be registered — another app owns it)");

        // Application.Run returns the application's exit code, 0 unless something set another; any
        // non-zero value is reported as OcrFailed.
        return app.Run() == 0 ? (int)AgentExitCode.Success : (int)AgentExitCode.OcrFailed;
    }

    /// <summary>
    /// Overlay path that places each block where OCR read it, rather than anchoring everything
    /// in one area. Test of the positioning logic without the network in the way.
    /// </summary>
    private static int RunOverlayWithBlocks(
        Application app,
        OverlayWindow window,
        IReadOnlyList<RecognizedTextBlock> blocks,
        int imageWidth,
        int imageHeight)
    {
        // The overlay covers the whole primary screen so each block can be placed anywhere on it.
        window.SetArea(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        window.SetAppearance(System.Windows.Media.Color.FromRgb(0xF5, 0xF5, 0xEE), System.Windows.Media.Colors.Transparent, 30);

        // Each block is scaled from image pixels to primary-screen DIU per axis, stretching the
        // image over the whole screen. With a 1920x1080 image on a 1280x720 DIU screen, a block at
        // (480,900) sized 960x60 lands at (320,600) sized 640x40. Math.Max keeps width and height
        // at least 1, so a degenerate block still gets an area.
        var overlayBlocks = blocks.Select(b => new OverlayBlock(
            b.Text,
            new Rect(
                b.Left / (double)imageWidth * SystemParameters.PrimaryScreenWidth,
                b.Top / (double)imageHeight * SystemParameters.PrimaryScreenHeight,
                Math.Max(1, b.Width / (double)imageWidth * SystemParameters.PrimaryScreenWidth),
                Math.Max(1, b.Height / (double)imageHeight * SystemParameters.PrimaryScreenHeight)))).ToList();

        // Alignment is fixed to centre here; the live capture path takes it from --text-align
        // instead.
        window.SetBlocks(overlayBlocks, TranslationTextAlignment.Center);
        // A status line is set so the test shows it alongside the blocks; the visibility of both
        // the window and the status text is printed below to confirm it.
        window.SetStatus("خط وضعیت — تست نمایش");
        window.Show();

        using var quitHotkey = QuitHotkey.Register(window, window.Close);

        Console.WriteLine($"overlay shown  : full screen, {overlayBlocks.Count} positioned block(s)");
        Console.WriteLine($"status line    : window={window.Visibility} text={window.StatusVisibility}");

        foreach (var block in overlayBlocks)
            Console.WriteLine($"  at {block.Area.X:F0},{block.Area.Y:F0} {block.Area.Width:F0}x{block.Area.Height:F0} (DIU)  {block.Text}");

        Console.WriteLine($"click-through  : {(window.IsClickThrough ? "on" : "off")}");

        // Same exit mapping as the anchored overlay: 0 from Run is Success, anything else is
        // OcrFailed.
        return app.Run() == 0 ? (int)AgentExitCode.Success : (int)AgentExitCode.OcrFailed;
    }

    private static int RunCapture(AgentOptions options)
    {
        // Same guard as /overlay: an unguarded second instance here would start a second
        // capture session on the same game rather than refusing.
        using var singleInstance = SingleInstanceGuard.TryAcquire();
        // Returns 8 before the engine is loaded or any window exists.
        if (!singleInstance.IsOwner)
        {
            Console.Error.WriteLine("یک نمونه‌ی دیگر از Agent در حال اجراست.");
            return 8;
        }

        // Silenced before the engine is created, so its native output during initialisation is
        // already suppressed unless --verbose-engine was given.
        if (!options.VerboseEngine)
            NativeConsole.SuppressEngineOutput();

        // Disposed when RunCapture returns, after the capture service has been stopped in the
        // teardown that follows app.Run.
        using var engine = CreateEngine(options);
        // Initialised before any window or Application exists, so a bad engine or missing language
        // data exits with the mapped code without anything appearing on screen.
        var initialized = engine.Initialize(new OcrEngineOptions(options.Language, Array.Empty<OcrAreaDefinition>(), options.ZoomFactor, options.SaveDebugCaptures, options.Preprocess, options.LocalRadius, options.LocalGain, options.OcrThreads));

        if (initialized.IsFailure)
        {
            Console.Error.WriteLine(initialized.Error.Message);
            // ExitCodeFor maps the error code string to 2, 3 or 4.
            return (int)ExitCodeFor(initialized.Error.Code);
        }

        // Changed only by the failure paths inside Startup; a run ended with Ctrl+C returns
        // Success.
        var exitCode = (int)AgentExitCode.Success;

        // Owns the handle the Graphics Capture picker needs.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var ownerWindow = new Window
        {
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            Width = 0,
            Height = 0,
            Left = -10_000,
            Top = -10_000,
            Title = "میزبان",
        };

        // Shown before app.Run, unlike in RunCompare, so the handle already exists when Startup
        // passes it to the picker.
        ownerWindow.Show();
        var ownerHandle = new WindowInteropHelper(ownerWindow).EnsureHandle();

        GameWindowCaptureService? captureService = null;
        LiveOverlayPresenter? presenter = null;
        // Created whether or not translation is on; only the translator wraps it, and its
        // statistics are printed at the end only when --translate is in effect. 1000 is also the
        // figure the translation line prints as cache=1000.
        var cache = new InMemoryTranslationCache(1000);
        CachingTranslationProvider? translator = null;

        if (options.Translate)
        {
            var built = TranslationProviderFactory.Create(options.Provider, options.ApiKey, options.ProviderModel, options.ProviderBaseUrl);

            if (built.IsFailure)
            {
                Console.Error.WriteLine(built.Error.Message);
                // A provider that cannot be built exits with 1 before the capture starts.
                return (int)AgentExitCode.InvalidArguments;
            }

            translator = new CachingTranslationProvider(built.Value, cache, options.ContentId);
        }

        // translator may be null, which using accepts. The block spans the whole session and its
        // teardown, so the translator outlives the presenter that is disposed inside it.
        using (translator)
        {
            // One filter instance sees every pass of the session, which the keep threshold for
            // text already on screen and the Hold and Cleared verdicts depend on. The last
            // argument tells it whether the engine's confidence figures can be used at all.
            var filter = new RecognitionFilter(
                options.MinConfidence,
                options.KeepConfidence,
                options.WordMinConfidence,
                options.MinWordCoverage,
                options.SameTextSimilarity,
                engine.ReportsConfidence);

            // Runs once per recognition pass. The filter and the presenter both receive the result
            // before the failure check, so a failed pass still reaches them; only the console
            // output stops at the failure.
            void OnRecognized(object? sender, RecognitionResult result)
            {
                var filtered = filter.Apply(result.Outcome);
                // presenter stays null without --overlay, and the null-conditional call then skips
                // drawing.
                presenter?.Show(result, filtered);

                if (result.Outcome.IsFailure)
                {
                    Console.Error.WriteLine(result.Outcome.Error.Message);
                    return;
                }

                var outcome = result.Outcome.Value;
                // Timestamp plus the engine's own time for this pass, shared by every line printed
                // for it.
                var stamp = $"[{DateTime.Now:HH:mm:ss.fff}] ({outcome.Elapsed.TotalMilliseconds:F0} ms)";

                // In debug mode every pass is printed, including the held passes that the normal
                // log hides.
                if (options.DebugFilter)
                {
                    // Debug mode replaces the normal log for every pass, including Hold and empty
                    // passes.
                    PrintFilterDecision(stamp, outcome, filtered);
                    return;
                }

                // Held passes print nothing, so the log shows only changes. Cleared is
                // reported once, when the text goes away.
                switch (filtered.Verdict)
                {
                    case RecognitionVerdict.Hold:
                        return;
                    case RecognitionVerdict.Cleared:
                        Console.WriteLine(stamp + " (پاک شد)");
                        return;
                }

                // With no blocks only the flat text exists to print, on the same line as the
                // timestamp.
                if (filtered.Blocks.Count == 0)
                {
                    Console.WriteLine(stamp + " " + filtered.Text);
                    return;
                }

                Console.WriteLine(stamp);

                foreach (var block in filtered.Blocks)
                    Console.WriteLine($"  ({block.Left},{block.Top}) {block.Width}x{block.Height} " +
                        $"conf={block.Confidence:F0} lines={block.LineCount}  {block.Text}");

                // Rejected blocks follow the kept ones with their confidence, so a dropped line is
                // visible in the normal log as well.
                foreach (var rejected in filtered.Rejected)
                    Console.WriteLine($"  [حذف\u200Cشده conf={rejected.Confidence:F0}]  {rejected.Text}");
            }

            app.Startup += async (_, _) =>
            {
                try
                {
                    // Both handlers are attached before the service starts and removed after
                    // app.Run returns, before StopAsync.
                    captureService = new GameWindowCaptureService(engine, TimeSpan.FromMilliseconds(options.MinIntervalMs));
                    captureService.Recognized += OnRecognized;
                    captureService.ContentSizeChanged += LogResize;

                    // The owner handle keeps the picker in front of a borderless full-screen game.
                    var consent = await captureService.StartAsync(ownerHandle);

                    // The await above has no ConfigureAwait, so this continuation runs on the
                    // dispatcher thread and app.Shutdown can be called directly.
                    if (consent.IsFailure)
                    {
                        Console.Error.WriteLine(consent.Error.Message);
                        // A declined picker maps to InvalidInput, 5 in the usage text; every other
                        // start failure maps to EngineInitializationFailed, 4.
                        exitCode = consent.Error.Code == CaptureErrors.ConsentDeclined.Code
                            ? (int)AgentExitCode.InvalidInput
                            : (int)AgentExitCode.EngineInitializationFailed;

                        app.Shutdown();
                        return;
                    }

                    var region = options.Region ?? NormalizedCaptureRegion.Full;

                    // An explicit --region wins over the selector: it is what makes the OCR
                    // input reproducible without dragging a rectangle by hand every run.
                    if (options.SelectRegion && options.Region is null)
                    {
                        var selection = await SelectRegionAsync(captureService);

                        // Only a failed first snapshot gives null here; the run ends with
                        // InvalidInput rather than falling back to the whole window.
                        if (selection is null)
                        {
                            Console.Error.WriteLine(CaptureErrors.NoFrame.Message);
                            exitCode = (int)AgentExitCode.InvalidInput;
                            app.Shutdown();
                            return;
                        }

                        region = selection.Value.Region;
                        Console.WriteLine("region selection (drag → crop):");
                        Console.WriteLine(selection.Value.CoordinateDiagnostics);
                        Console.WriteLine();
                    }

                    if (options.DumpOcrInput)
                    {
                        // EnableInputDump returns the directory the dumps go to. It is switched on
                        // before BeginRecognition, so the very first pass is dumped too.
                        Console.WriteLine("dumping OCR input to: " + captureService.EnableInputDump());
                    }

                    Console.WriteLine("capturing      : " + captureService.CapturedWindowName);
                    Console.WriteLine($"min interval   : {options.MinIntervalMs} ms");
                    Console.WriteLine(region.IsFull
                        ? "region         : whole window"
                        : $"region         : {region.Width:P0} x {region.Height:P0} at {region.Left:P0},{region.Top:P0}");

                    // The overlay forces the layout path, because per-text placement needs block
                    // boxes and confidence only arrives with them. With neither --layout nor
                    // --overlay the filter sees flat text, and the summary line says confidence is
                    // unavailable.
                    var filtering = options.Layout || options.ShowOverlay;
                    // With the defaults the line reads roughly "show at 78, keep at 65, word
                    // 50/50%, same-text 0.60". "(off)" appears when MinConfidence is 0 or below,
                    // and the corroborate part only for an engine without confidence, using the
                    // filter's own pass count.
                    Console.WriteLine(
                        $"filter         : show at {options.MinConfidence:F0}, keep at {options.KeepConfidence:F0}" +
                        (options.MinConfidence <= 0 ? " (off)" : string.Empty) +
                        $", word {options.WordMinConfidence:F0}/{options.MinWordCoverage:P0}" +
                        $", same-text {options.SameTextSimilarity:F2}" +
                        (engine.ReportsConfidence ? string.Empty : $", corroborate x{filter.CorroborationPasses} (no confidence)") +
                        ", clear after 3 empty passes" +
                        (filtering ? string.Empty : " — no layout, so confidence is unavailable"));

                    // Shown only when there is something to draw it TO — translation alone
                    // still just logs.
                    if (options.ShowOverlay)
                    {
                        // Created after the region is final, because the presenter is built for
                        // it. Settings start from TranslationSettings.Default, with only the text
                        // style and alignment taken from the command line.
                        presenter = LiveOverlayPresenter.Create(
                            app, region, TranslationSettings.Default with
                            {
                                AutoTextStyle = options.AutoTextStyle,
                                TextAlignment = options.TextAlignment,
                            }, filtering, translator,
                            options.Language, options.TargetLanguage, null);
                        Console.WriteLine($"overlay        : {presenter.Area.X:F0},{presenter.Area.Y:F0} {presenter.Area.Width:F0}x{presenter.Area.Height:F0} (DIU)  " +
                            $"clickThrough={presenter.ClickThroughApplied}  " +
                            $"placement={(filtering ? "per-text" : "anchored")}");
                        Console.WriteLine(options.AutoTextStyle
                            ? "text style     : automatic — size and colour sampled from the original text (§O.7.18)"
                            : "text style     : fixed — from settings (--no-auto-text-style)");
                    }

                    // cache=1000 is printed text matching the cache's constructor argument, not a
                    // value read back from the cache.
                    Console.WriteLine(translator is not null
                        ? $"translation    : {translator.ProviderId}  {LanguageCodes.ToApiCode(options.Language)} -> {LanguageCodes.ToApiCode(options.TargetLanguage)}  cache=1000"
                        : "translation    : off (--no-translate)");
                    Console.WriteLine("stop with      : Ctrl+C");
                    Console.WriteLine();

                    // Recognition starts last, after the presenter and every log line are in
                    // place, so the first pass already finds the presenter assigned. filtering
                    // selects the layout path and Words the word-level one.
                    captureService.BeginRecognition(region, filtering, options.Words);
                }
                catch (Exception ex) when (ex is COMException or InvalidOperationException)
                {
                    Console.Error.WriteLine("راه‌اندازی Capture شکست خورد: " + ex.Message);
                    exitCode = (int)AgentExitCode.EngineInitializationFailed;
                    app.Shutdown();
                }
            };

            // Ctrl+C must also stop the engine, not only the console. Guarded because the
            // dispatcher can already be gone by the time this fires.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;

                try
                {
                    // Same pattern as in RunCompare: this handler is not on the dispatcher, so
                    // Shutdown is queued with InvokeAsync.
                    app.Dispatcher.InvokeAsync(app.Shutdown);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
                {
                }
            };

            // Returns after Shutdown from a failure path or from Ctrl+C; everything below is
            // teardown on the main thread.
            app.Run();

            // Unsubscribed before StopAsync, so a pass finishing during the stop can neither log
            // nor reach a presenter about to be disposed.
            if (captureService is not null)
            {
                captureService.Recognized -= OnRecognized;
                captureService.ContentSizeChanged -= LogResize;
                captureService.StopAsync().GetAwaiter().GetResult();
            }

            if (presenter is not null)
            {
                Console.WriteLine();
                // Draws and StaleDraws are read here, before the presenter is disposed below.
                Console.WriteLine($"overlay        : {presenter.Draws} passes drawn, {presenter.StaleDraws} dropped as superseded");
            }

            // Disposed after the capture has stopped, so no further Show call can arrive at it.
            presenter?.Dispose();

            if (options.Translate)
            {
                Console.WriteLine();
                // Printed only when translation was on; the cache exists either way but is
                // otherwise unused.
                Console.WriteLine($"cache          : {cache.Hits} hits, {cache.Misses} misses, {cache.Count} entries held");
            }

            return exitCode;
        }
    }

    /// <summary>
    /// Whether a block the filter kept is the same block the engine reported: by a shared word
    /// position, or by the block's own position when either has no words.
    /// </summary>
    private static bool MatchesEngineBlock(RecognizedTextBlock filtered, RecognizedTextBlock engine)
    {
        // A kept block can be rebuilt from its surviving words, so its text and box may differ
        // from the engine's, and a shared word position (Left, Top) is what identifies it. Engine
        // words at (10,5), (40,5) and (80,5), with the first dropped by the word filter, still
        // match through (40,5). When either block has no words, only an identical top-left corner
        // counts as a match.
        if (filtered.Words.Count == 0 || engine.Words.Count == 0)
            return filtered.Left == engine.Left && filtered.Top == engine.Top;

        return filtered.Words.Any(f => engine.Words.Any(e => e.Left == f.Left && e.Top == f.Top));
    }

    /// <summary>
    /// Reports every recognised paragraph and what the filter decided about it (--debug-filter).
    /// </summary>
    private static void PrintFilterDecision(string stamp, OcrOutcome outcome, FilteredRecognition filtered)
    {
        // An empty pass prints just the verdict, so a Hold or Cleared that follows vanished text
        // still shows in the log.
        if (!outcome.HasText)
        {
            Console.WriteLine($"{stamp} (بدون متن)  → {filtered.Verdict}");
            return;
        }

        Console.WriteLine($"{stamp} → {filtered.Verdict}");

        // Without layout there are no per-block confidences to judge, so the engine's flat text is
        // printed once and nothing more.
        if (!filtered.ConfidenceAvailable)
        {
            Console.WriteLine("  [بدون Layout — Confidence در دسترس نیست]  " + outcome.Text);
            return;
        }

        foreach (var block in outcome.Blocks)
        {
            // Each engine block is labelled kept or dropped by whether any kept block matches it,
            // so a block kept in altered form still counts as kept.
            var decision = filtered.Blocks.Any(kept => MatchesEngineBlock(kept, block)) ? "نگه\u200Cداشته" : "حذف\u200Cشده";
            // Invariant culture keeps the separator and digits the same whatever the machine's
            // locale; a dash stands in when the engine reported no line confidences.
            var lines = block.LineConfidences.Count > 0
                ? string.Join(", ", block.LineConfidences.Select(c => c.ToString("F0", CultureInfo.InvariantCulture)))
                : "—";

            Console.WriteLine($"  [{decision}] ({block.Left},{block.Top}) {block.Width}x{block.Height} " +
                $"conf={block.Confidence:F0} lines=[{lines}]  {block.Text}");

            foreach (var word in block.Words)
                Console.WriteLine($"      word conf={word.Confidence,5:F1}  \"{word.Text}\"");
        }
    }

    /// <summary>
    /// The tuple holds the previous and the new content size, printed as old -&gt; new.
    /// </summary>
    private static void LogResize(object? sender, (SizeInt32, SizeInt32) change)
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] resize         : {change.Item1.Width}x{change.Item1.Height} -> {change.Item2.Width}x{change.Item2.Height}");
    }

    /// <summary>
    /// Shows the still frame and lets the user drag the part OCR should read. Returns null
    /// if no frame could be taken — the caller treats that the same as an aborted capture.
    /// </summary>
    private static async Task<(NormalizedCaptureRegion Region, string CoordinateDiagnostics)?> SelectRegionAsync(
        GameWindowCaptureService capture)
    {
        // Five seconds for the first frame and for each refresh, longer than the two seconds the
        // compare loop allows per pass.
        var snapshotTimeout = TimeSpan.FromSeconds(5);

        var first = await capture.CaptureSnapshotAsync(snapshotTimeout);

        // Without a first frame there is nothing to draw a region on; null tells the caller to
        // treat it as an aborted capture.
        if (first.IsFailure)
            return null;

        // The callback takes another snapshot on demand, when the selector asks for a fresh frame;
        // a failed snapshot is passed back as null rather than thrown.
        var selector = new RegionSelectorWindow(
            first.Value,
            async () =>
            {
                var frame = await capture.CaptureSnapshotAsync(snapshotTimeout);
                return frame.IsSuccess ? frame.Value : null;
            });

        // ShowDialog runs a nested message loop and returns when the selector closes. It needs the
        // dispatcher thread, which both callers provide by resuming their awaits there.
        selector.ShowDialog();

        // Once the dialog has been shown a result is always returned; what SelectedRegion holds
        // after Esc is up to the selector.
        return (selector.SelectedRegion, selector.CoordinateDiagnostics);
    }

    /// <summary>
    /// Overload for callers that only need the text and the exit code.
    /// </summary>
    private static AgentExitCode RecognizeToText(AgentOptions options, out string text)
        => RecognizeToText(options, out text, out _, out _);

    private static AgentExitCode RecognizeToText(
        AgentOptions options,
        out string text,
        out OcrOutcome? outcome,
        out (int Width, int Height) imageSize)
    {
        // Every output gets a default first, so each early return leaves them defined: empty text,
        // a null outcome and a (0,0) size, which RunOverlay's size check treats as no layout.
        text = string.Empty;
        outcome = null;
        imageSize = (0, 0);

        if (!options.VerboseEngine)
            NativeConsole.SuppressEngineOutput();

        // The method assumes ImagePath is set; RunOverlay checks it before calling.
        var loaded = ImageFileFrameLoader.Load(options.ImagePath!);

        if (loaded.IsFailure)
        {
            Console.Error.WriteLine(loaded.Error.Message);
            return AgentExitCode.InvalidInput;
        }

        var frame = loaded.Value;

        // Frames are BGRA, four bytes per pixel, so the byte count is Width*Height*4, for example
        // 8,294,400 bytes for 1920x1080.
        Console.WriteLine($"image  : {frame.Width}x{frame.Height} ({frame.Pixels.Length:N0} bytes BGRA)");

        // Cropped BEFORE the engine: feeding it only the subtitle band rather than a whole screen.
        var region = options.Region;

        if (region is not null)
        {
            // ToPixels turns the region's percentages into a pixel rectangle for this frame's
            // size.
            var (pixelX, pixelY, pixelWidth, pixelHeight) = region.ToPixels(frame.Width, frame.Height);

            // From here on the frame is the crop, so the dump, the engine and imageSize all
            // describe the cropped image, and the overlay path stretches that crop over the whole
            // screen.
            frame = CropFrame(frame, pixelX, pixelY, pixelWidth, pixelHeight);
            Console.WriteLine($@"region : ({pixelX},{pixelY}) {pixelWidth}x{pixelHeight}  " +
                $@"from ({region.Left:P0},{region.Top:P0}) {region.Width:P0}x{region.Height:P0}");
        }

        // Before the engine, because that is the whole point of dumping this — what it was
        // handed, not what it should have been handed.
        if (options.DumpOcrInput)
        {
            var dump = OcrInputDump.Create();
            dump.Save(frame.Pixels, frame.Width, frame.Height, "source=" + options.ImagePath);
            Console.WriteLine($@"dumped : {dump.Directory}");
        }

        // A fresh engine for each call, disposed when this method returns; the outcome it produced
        // is still handed back to the caller.
        using var engine = CreateEngine(options);

        var initialized = engine.Initialize(new OcrEngineOptions(options.Language, Array.Empty<OcrAreaDefinition>(), options.ZoomFactor, options.SaveDebugCaptures, options.Preprocess, options.LocalRadius, options.LocalGain, options.OcrThreads));

        if (initialized.IsFailure)
        {
            Console.Error.WriteLine(initialized.Error.Message);
            return ExitCodeFor(initialized.Error.Code);
        }

        // Layout merges nearby words into paragraph blocks; Standard returns raw lines,
        // which tears one sentence into several fragments. The manual test shows what the
        // overlay will actually draw, so it must exercise the same path it ships.
        var recognized = options.Layout
            ? options.Words
                ? engine.RecognizeWithWords(frame)
                : engine.RecognizeWithLayout(frame)
            : engine.Recognize(frame);

        // Initialisation failures map through ExitCodeFor, while every recognition failure becomes
        // OcrFailed.
        if (recognized.IsFailure)
        {
            Console.Error.WriteLine(recognized.Error.Message);
            return AgentExitCode.OcrFailed;
        }

        outcome = recognized.Value;
        // Set only after recognition succeeded, so a caller still seeing (0,0) knows no outcome
        // exists.
        imageSize = (frame.Width, frame.Height);
        Console.WriteLine($"elapsed: {outcome.Elapsed.TotalMilliseconds:F0} ms");

        foreach (var block in outcome.Blocks)
        {
            // Per-block confidence alongside the geometry.
            Console.WriteLine($@"block  : ({block.Left},{block.Top}) {block.Width}x{block.Height}  " +
                $@"conf={block.Confidence:F1}  lines={block.LineCount}  ""{block.Text}""");

            foreach (var word in block.Words)
                Console.WriteLine($@"    word : conf={word.Confidence,5:F1}  ""{word.Text}""");
        }

        text = outcome.Text;
        // Success requires text. An outcome without text returns NoTextRecognized, 6 in the usage
        // text, with the outcome and size still filled in.
        return outcome.HasText ? AgentExitCode.Success : AgentExitCode.NoTextRecognized;
    }

    /// <summary>
    /// Copies a sub-rectangle out of a frame. The OCR engine has no notion of this — it
    /// receives whatever pixels are in its image — so confining it to a region is this
    /// agent's job, not something to leave to the overlay geometry after reading.
    /// </summary>
    private static OcrFrame CropFrame(OcrFrame frame, int x, int y, int width, int height)
    {
        // Assumes four bytes per pixel and no row padding, so source rows are frame.Width*4 bytes
        // apart. Cropping x=100, y=50, width=200 from a 1920-wide frame copies 800 bytes per row,
        // starting at (50+row)*7680+400.
        var rowBytes = width * 4;
        var sourceRowBytes = frame.Width * 4;
        var pixels = new byte[rowBytes * height];

        // One BlockCopy per row, because a crop row is contiguous in the source but separated from
        // the next by the rest of the source row. The rectangle must lie inside the frame:
        // Buffer.BlockCopy throws rather than clipping.
        for (var row = 0; row < height; row++)
            Buffer.BlockCopy(frame.Pixels, (y + row) * sourceRowBytes + x * 4, pixels, row * rowBytes, rowBytes);

        return new OcrFrame(pixels, width, height);
    }

    /// <summary>
    /// Maps an engine error code to an exit code: the CPU error to 2, a missing engine or missing
    /// language data to 3, and any other code, unknown ones included, to
    /// EngineInitializationFailed, 4.
    /// </summary>
    private static AgentExitCode ExitCodeFor(string errorCode)
        => errorCode switch
        {
            "Ocr.CpuNotSupported" => AgentExitCode.CpuNotSupported,
            "Ocr.EngineMissing" or "Ocr.LanguageDataMissing" => AgentExitCode.MissingDependency,
            _ => AgentExitCode.EngineInitializationFailed,
        };
}
