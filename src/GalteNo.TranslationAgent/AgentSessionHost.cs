/*
 * Runs the translation agent for one game from a single host object. RunAsync builds the IPC
 * server with callbacks for starting and stopping a session, reporting state, beginning capture,
 * cache and glossary warm-up, the style brief and the notice, then waits until a client disconnect
 * cancels the shutdown token. StartSessionAsync builds the OCR engine, the pipeline and the
 * flushers. BeginCaptureAsync then registers global hotkeys on the dispatcher and may schedule an
 * automatic attach. Hotkeys go through OnHotkey to actions that share the _pipeline, _parameters
 * and _layouts fields. Stopping or disconnecting flushes pending changes, tears down windows,
 * hotkeys and borderless state on the dispatcher, and disposes the pipeline.
 */
using System.Drawing;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Overlay;
using GalteNo.TranslationAgent.Translation;
using GalteNo.TranslationIpc;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;

namespace GalteNo.TranslationAgent;

/// <summary>
/// The agent for a running game: it is told what to draw where, reacts to the player's
/// global keys, and while the overlay is on it captures, reads, translates and draws,
/// until the launcher says stop or the launcher itself goes away.
/// </summary>
internal sealed class AgentSessionHost : IAsyncDisposable
{
    /// <summary>How many finished translations are kept on disk between sessions.</summary>
    private const int PersistentCacheCapacity = 5000;

    /// <summary>
    /// Used for its Dispatcher, so every window, timer and hotkey is created and closed on the UI
    /// thread; it is also handed to TranslationPipeline.Create.
    /// </summary>
    private readonly Application _application;
    /// <summary>
    /// When false, StartSessionAsync silences the OCR engine's console output before the engine is
    /// created.
    /// </summary>
    private readonly bool _verboseEngine;
    /// <summary>
    /// Cancelled only by RequestShutdown; its token ends server.RunAsync, which lets RunAsync go on
    /// to close the session.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// Null outside a running session. Handlers copy it into a local or check it first, because
    /// CloseSessionAsync clears it while other callbacks may still run.
    /// </summary>
    private TranslationPipeline? _pipeline;
    private SessionParameters? _parameters;
    private TranslationIpcServer? _server;
    /// <summary>
    /// Window state saved by a successful borderless apply. While it is non-null, ApplyBorderless
    /// does nothing and the watch timer may reassert borderless.
    /// </summary>
    private BorderlessState? _borderless;
    /// <summary>
    /// Three-second timer created by StartBorderlessWatch; RestoreBorderless stops it and sets it
    /// to null.
    /// </summary>
    private DispatcherTimer? _borderlessWatch;
    /// <summary>
    /// Counts automatic reapplies since the last successful apply; the watch stops after 3.
    /// </summary>
    private int _borderlessReassertions;

    /// <summary>The area layouts the player saved for this game, one of them active.</summary>
    private AreaProfiles _layouts = AreaProfiles.FromSingle(null);

    /// <summary>The active layout's areas, unless it reads the whole window.</summary>
    private CaptureAreas? SavedNow => _layouts.Active.Areas.IsWholeWindow ? null : _layouts.Active.Areas;
    /// <summary>
    /// Started in StartSessionAsync and disposed in CloseSessionAsync; it sends cache batches to
    /// the launcher through _server.
    /// </summary>
    private CacheFlusher? _flusher;
    private GlossaryFlusher? _glossaryFlusher;
    private UsageReporter? _usageReporter;
    /// <summary>
    /// Hidden 1x1 window that owns the hotkey registration and the region picker; created lazily by
    /// EnsurePickerOwner.
    /// </summary>
    private Window? _pickerOwner;
    private GlobalHotkeys? _hotkeys;
    /// <summary>
    /// The start hint window; ShowHint and ShowAutoStartHint close any previous one before showing
    /// a new one.
    /// </summary>
    private StartHintOverlayWindow? _hint;
    private DispatcherTimer? _hintTimer;
    /// <summary>
    /// The notice window used by ShowModeNotice and Feedback, reused until its timer hides it.
    /// </summary>
    private OverlayWindow? _notice;
    private DispatcherTimer? _noticeTimer;
    /// <summary>
    /// 1 while an attach is running, 0 otherwise; read with Volatile and claimed with
    /// Interlocked.Exchange so that only one attach runs at a time.
    /// </summary>
    private int _attaching;
    /// <summary>
    /// Process id the launcher gave to BeginCaptureAsync; null means the player must pick the
    /// window to capture.
    /// </summary>
    private int? _gameProcessId;
    /// <summary>
    /// Set once pipeline.Begin has run and reset on close; it blocks a second automatic attach and
    /// gates every action that needs a running session.
    /// </summary>
    private bool _attachedOnce;
    /// <summary>
    /// Mode of a capture key that cancelled an active selection; the finally block of
    /// AttachFromHotkeyAsync replays it.
    /// </summary>
    private AttachMode? _supersededRequest;
    private TranslationHotkeys _bindings = TranslationHotkeys.Default;
    private HelpOverlayWindow? _help;
    private DispatcherTimer? _helpTimer;
    /// <summary>
    /// 1 while CycleOcrAsync is switching readers, so repeated key presses do not start overlapping
    /// switches.
    /// </summary>
    private int _switchingReader;
    private const double AutoHintSeconds = 20;
    private const double NoticeSeconds = 4;

    /// <summary>
    /// Reported to the server through the state callback; each session step moves it through
    /// Starting, Ready, Translating, Stopping and Stopped.
    /// </summary>
    private TranslationAgentState _state = TranslationAgentState.Stopped;

    public AgentSessionHost(Application application, bool verboseEngine)
    {
        _application = application;
        _verboseEngine = verboseEngine;
    }

    public async Task RunAsync()
    {
        // The server owns the callbacks below and is disposed when RunAsync returns, after
        // CloseSessionAsync has used it for a final flush.
        await using var server = new TranslationIpcServer(
            StartSessionAsync,
            StopSessionAsync,
            () => _state,
            BeginCaptureAsync,
            WarmUpCacheAsync,
            WarmUpGlossaryAsync,
            SetStyleBriefAsync,
            SetNoticeAsync);

        _server = server;
        // A launcher disconnect cancels _shutdown, which makes server.RunAsync return and the
        // session close.
        server.ClientDisconnected += (_, _) => RequestShutdown();
        _state = TranslationAgentState.Stopped;

        Console.WriteLine("pipe           : TelneLix (maxInstances=1)");
        Console.WriteLine("waiting        : for the launcher to connect...");
        server.ClientConnected += (_, _) => Console.WriteLine("connected      : launcher attached");
        server.StopRequested += (_, _) => Console.WriteLine("stop           : requested by launcher");

        // ConfigureAwait(false) lets the rest of this method run off the UI thread;
        // CloseSessionAsync marshals its window work back through the dispatcher.
        await server.RunAsync(_shutdown.Token).ConfigureAwait(false);
        Console.WriteLine("disconnected   : shutting down");
        // Closing here also flushes pending cache and glossary changes and disposes the pipeline,
        // even when the launcher never sent Stop.
        await CloseSessionAsync().ConfigureAwait(false);
    }

    private async Task<Result> StartSessionAsync(SessionParameters parameters, CancellationToken cancellationToken)
    {
        // Failure returns below leave the state at Starting; only a full success reaches Ready.
        _state = TranslationAgentState.Starting;

        if (!_verboseEngine)
        {
            NativeConsole.SuppressEngineOutput();
        }

        // Everything the engine and the pipeline need comes from these options, built once per
        // session from the launcher's parameters.
        var options = ToAgentOptions(parameters);
        var engine = AgentEngineFactory.Create(options);
        var initialized = engine.Initialize(new OcrEngineOptions(options.Language, [], options.ZoomFactor, options.SaveDebugCaptures, options.Preprocess, options.LocalRadius, options.LocalGain, options.OcrThreads));
        // The engine is disposed on both failure paths because nothing else holds it yet; once the
        // pipeline is created it takes the engine with it.
        if (initialized.IsFailure)
        {
            engine.Dispose();
            return initialized;
        }

        var pipelineResult = TranslationPipeline.Create(_application, options, engine, PersistentCacheCapacity);
        if (pipelineResult.IsFailure)
        {
            engine.Dispose();
            return Result.Failure(pipelineResult.Error);
        }

        _pipeline = pipelineResult.Value;
        _parameters = parameters;

        // The handler captures this local rather than _pipeline, so it keeps logging this
        // session's pipeline even after CloseSessionAsync clears the field.
        var logged = _pipeline;
        logged.PassCompleted += (_, pass) =>
        {
            // A pass whose verdict is the enum's default value is not logged.
            if (pass.Filtered.Verdict == default)
            {
                return;
            }

            var oneLine = pass.Filtered.Text.ReplaceLineEndings(" ");
            // Long text is cut for the log: a 100-character line shows its first 70 characters
            // followed by an ellipsis.
            var shown = oneLine.Length > 70 ? oneLine[..70] + "..." : oneLine;
            Console.WriteLine($"pass           : {pass.Filtered.Verdict} - {pass.Filtered.Blocks.Count} block(s) - {shown} " +
                              $"[drawn {logged.Presenter?.Draws ?? 0}, stale {logged.Presenter?.StaleDraws ?? 0}]");
        };

        // The cache this session works with was loaded by the launcher; new entries,
        // and later changes to read ones, go back to it in small batches.
        _flusher = new CacheFlusher(
            _pipeline.Cache,
            (batch, token) => _server is null ? Task.FromResult(false) : _server.PublishCacheFlushAsync(batch, token));
        // Each flusher publishes through _server when it sends. If the server is gone, the publish
        // returns false, so a batch counts as not delivered instead of throwing.
        _flusher.Start();

        // The same applies to the glossary.
        _glossaryFlusher = new GlossaryFlusher(
            _pipeline.Glossary,
            parameters.ContentId,
            (batch, token) => _server is null ? Task.FromResult(false) : _server.PublishGlossaryFlushAsync(batch, token));
        _glossaryFlusher.Start();

        // One per agent: it outlives a session, so usage is kept across restarts.
        _usageReporter ??= new UsageReporter(
            (usage, token) => _server is null ? Task.FromResult(false) : _server.PublishUsageAsync(usage, token));
        _usageReporter.Start();
        // Ready means the pipeline exists but nothing is captured yet; capture waits for
        // BeginCaptureAsync.
        _state = TranslationAgentState.Ready;

        Console.WriteLine($"session        : contentId={parameters.ContentId} {parameters.SourceLanguage}->{parameters.TargetLanguage} " +
                          $"engine={engine.EngineId} minInterval={parameters.MinIntervalMs}ms");
        // The region is printed as fractions of the window with P0 formatting, so a width of 0.5
        // prints as 50 %.
        Console.WriteLine(parameters.CaptureRegion is null ? "region         : none saved — the player will be asked to draw one"
            : $"region         : saved {parameters.CaptureRegion.Width:P0} x {parameters.CaptureRegion.Height:P0}");
        Console.WriteLine("ready          : waiting for the game window (BeginCapture)");
        return Result.Success();
    }

    /// <summary>
    /// Takes the translations the launcher keeps between sessions before the reader
    /// comes up, so the opening lines are not translated again just because the game
    /// was closed and reopened. Entries of another game are refused outright.
    /// </summary>
    private Task<Result> WarmUpCacheAsync(CacheBatch batch, CancellationToken cancellationToken)
    {
        // Fields are copied to locals so that a session closing at the same moment cannot null
        // them partway through this method.
        var pipeline = _pipeline;
        var parameters = _parameters;
        if (pipeline is null || parameters is null)
        {
            return Task.FromResult(Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است.")));
        }

        // A cache for another game must never show its words here.
        if (batch.ContentId != parameters.ContentId)
        {
            return Task.FromResult(Result.Failure(new Error("Cache.WrongContent", "Cache ارسال\u200Cشده مال بازی دیگری است.")));
        }

        // Preload returns how many entries it accepted, and the log prints that count against the
        // batch size. Each DTO is converted with the batch's own metadata.
        var kept = pipeline.Cache.Preload(batch.Entries.Select(e => CacheFlusher.FromDto(batch, e)));

        Console.WriteLine($"warm-up        : {kept} of {batch.Entries.Count} taken ({pipeline.Cache.Count}/{pipeline.Cache.Capacity} held)");
        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Replaces the writing brief the translator is given.
    /// </summary>
    private Task<Result> SetStyleBriefAsync(string? brief, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        if (pipeline is null)
        {
            return Task.FromResult(Result.Failure(new Error("Agent.NoSession", "نشستی در حال اجرا نیست.")));
        }

        pipeline.SetStyleBrief(brief);
        // Only the trimmed length of the brief is logged, not its text; a null or whitespace brief
        // is reported as cleared.
        Console.WriteLine($"style          : {(string.IsNullOrWhiteSpace(brief) ? "cleared" : $"{brief.Trim().Length} characters")}");
        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Shows or hides a short notice above the overlay.
    /// </summary>
    private Task<Result> SetNoticeAsync(string? notice, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        if (pipeline is null)
        {
            return Task.FromResult(Result.Failure(new Error("Agent.NoSession", "نشستی در حال اجرا نیست.")));
        }

        pipeline.SetNotice(notice);
        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Takes the player's own glossary for this game into this session, so the words
    /// already translated the same way stay the same. Entries of another game are
    /// refused outright.
    /// </summary>
    private Task<Result> WarmUpGlossaryAsync(GlossaryBatch batch, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        var parameters = _parameters;
        if (pipeline is null || parameters is null)
        {
            return Task.FromResult(Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است.")));
        }

        if (batch.ContentId != parameters.ContentId)
        {
            return Task.FromResult(Result.Failure(new Error("Glossary.WrongContent", "واژه\u200Cنامه\u200Cی ارسال\u200Cشده مال بازی دیگری است.")));
        }

        // Kind numbers outside the enum become Interface rather than being cast to an undefined
        // value.
        var kept = pipeline.Glossary.Preload(batch.Entries.Select(e => 
            new GlossaryEntry(e.Term, e.Translation, Enum.IsDefined((GlossaryKind)e.Kind) ? (GlossaryKind)e.Kind : GlossaryKind.Interface, 
                e.UserEdited, e.Uses, e.UpdatedUtc, e.Reviewed)));
        Console.WriteLine($"glossary       : {kept} of {batch.Entries.Count} entries taken ({pipeline.Glossary.Count} held)");
        return Task.FromResult(Result.Success());
    }

    /// <summary>Sends any glossary and cache changes not yet reported, if the launcher is still there.</summary>
    private async Task FlushCacheAsync()
    {
        // The glossary is flushed before the cache. Each flush catches its own cancellation, so
        // the cache is still flushed if the glossary flush is cancelled.
        var glossary = _glossaryFlusher;
        if (glossary is not null)
        {
            try
            {
                var before = glossary.Flushed;
                var complete = await glossary.FlushAsync().ConfigureAwait(false);
                // A line is logged only if something was sent or the flush reported it could not
                // finish; the count is the change in Flushed during this call.
                if (glossary.Flushed != before || !complete)
                {
                    Console.WriteLine($"glossary flush : {glossary.Flushed - before} sent{(complete ? "" : " (INCOMPLETE - launcher unreachable)")}");
                }
            }
            catch (OperationCanceledException)
            {
                // the session ended while flushing
            }
        }

        var flusher = _flusher;
        if (flusher is null)
        {
            return;
        }

        try
        {
            var before = flusher.Flushed;
            var complete = await flusher.FlushAsync().ConfigureAwait(false);
            if (flusher.Flushed != before || !complete)
            {
                Console.WriteLine($"cache flush    : {flusher.Flushed - before} sent{(complete ? "" : " (INCOMPLETE - launcher unreachable)")}");
            }
        }
        catch (OperationCanceledException)
        {
            // the session ended while flushing
        }
    }

    /// <summary>
    /// The game is showing: the hotkeys are registered and the player may now start
    /// translating. If a mode was remembered for this game and the launcher named the
    /// game's process, translation starts by itself once its window is up.
    /// </summary>
    private async Task<Result> BeginCaptureAsync(int? gameProcessId, CancellationToken cancellationToken)
    {
        // These are stored before the session check, so a later automatic attach sees this process
        // id even if this call fails.
        _gameProcessId = gameProcessId;
        _attachedOnce = false;

        if (_pipeline is null || _parameters is null)
        {
            return Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است."));
        }

        // Saved area profiles take precedence; without them, one layout is built from the saved
        // areas or region, or from null when nothing was saved.
        _layouts = _parameters.AreaProfiles ?? AreaProfiles.FromSingle(SavedAreas(_parameters));
        // This is computed after _layouts is replaced, because SavedNow reads the active layout.
        var hasSavedRegion = SavedNow is not null;
        _bindings = TranslationHotkeys.Parse(_parameters.Hotkeys);
        // Any problem reported by Validate, such as two actions sharing a key, replaces the whole
        // set with the defaults rather than keeping part of it.
        if (_bindings.Validate().Count > 0)
        {
            Console.Error.WriteLine("hotkeys        : the saved key bindings are not valid together; using the defaults");
            _bindings = TranslationHotkeys.Default;
        }
        // Hotkeys are registered on the UI thread against the hidden owner window. Any earlier
        // registration is disposed first, so calling this again does not register the keys twice.
        await _application.Dispatcher.InvokeAsync(() =>
        {
            var owner = EnsurePickerOwner();
            _hotkeys?.Dispose();
            _hotkeys = GlobalHotkeys.Register(owner, _bindings);
            _hotkeys.Pressed += (_, action) => OnHotkey(action);
            ShowHint(hasSavedRegion, _hotkeys);
        });

        // The mode last chosen for this game starts by itself once the game's window is up.
        var remembered = ReadRememberedMode();
        // Auto-start needs both a remembered mode and a process id to wait on; otherwise the
        // player starts translating with a key.
        if (remembered is { } mode && gameProcessId.HasValue)
        {
            // A remembered Saved mode without saved areas left falls back to Whole instead of
            // opening the editor.
            var effective = mode == AttachMode.Saved && SavedNow is null ? AttachMode.Whole : mode;
            await _application.Dispatcher.InvokeAsync(() => ShowAutoStartHint(effective));
            // Not awaited: AutoStartAsync polls for the game window in the background while this
            // call returns to the launcher.
            _ = AutoStartAsync(effective, cancellationToken);
        }

        var unavailable = _hotkeys?.Unavailable ?? [];
        Console.WriteLine("hotkeys        : " + string.Join(" · ", TranslationHotkeys.Actions.Select(a =>
            $"{_bindings[a]} {a}{(unavailable.Contains(a) ? " (UNAVAILABLE)" : "")}")));
        Console.WriteLine("prompt         : shown over the game; saved region = " + (hasSavedRegion ? "yes" : "no"));
        return Result.Success();
    }

    private string? ModeFile()
    {
        var parameters = _parameters;
        // Without a session or a positive content id there is nowhere to keep the mode, so reads
        // return null and writes are skipped.
        if (parameters is null || parameters.ContentId <= 0)
        {
            return null;
        }

        // For content id 42, the path is the local application data folder followed by GalteNo,
        // translation-mode and 42.txt.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteNo", "translation-mode", parameters.ContentId + ".txt");
    }

    private AttachMode? ReadRememberedMode()
    {
        try
        {
            var file = ModeFile();
            // A missing file, or any text other than whole or saved after trimming, gives null,
            // which means no remembered mode.
            return (file is not null && File.Exists(file) ? File.ReadAllText(file).Trim() : null) switch
            {
                "whole" => AttachMode.Whole,
                "saved" => AttachMode.Saved,
                _ => null
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void RememberMode(AttachMode mode)
    {
        try
        {
            var file = ModeFile();
            if (file is null)
            {
                return;
            }

            // The translation-mode folder is created on first use; the file holds only whole or
            // saved.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, mode == AttachMode.Whole ? "whole" : "saved");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("mode           : not kept (" + error.Message + ")");
        }
    }

    /// <summary>
    /// Says that translation will start by itself in the mode last chosen for this game,
    /// and how to change it; it hides itself after a while.
    /// </summary>
    private void ShowAutoStartHint(AttachMode mode)
    {
        // Replaces any hint already showing, such as the one from ShowHint shown a moment earlier.
        _hint?.Close();
        _hint = new StartHintOverlayWindow(
            _bindings,
            SavedNow is not null,
            _hotkeys?.Unavailable ?? [],
            new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight),
            "ترجمه\u200Cی فارسی به\u200Cزودی شروع می\u200Cشود",
            "وضعیت پیش\u200Cفرض شما برای این بازی: " + (mode == AttachMode.Whole ? "ترجمه\u200Cی کل صفحه" : "ترجمه\u200Cی ناحیه\u200Cی انتخابی") + " — برای تغییر، یکی از کلیدهای بالا را بزنید.");
        _hint.Show();
        // The timer is reused across calls. Removing the handler before adding it keeps exactly
        // one handler, and stopping first restarts the full 20 seconds.
        _hintTimer ??= new DispatcherTimer();
        _hintTimer.Stop();
        _hintTimer.Interval = TimeSpan.FromSeconds(AutoHintSeconds);
        _hintTimer.Tick -= OnHintTimer;
        _hintTimer.Tick += OnHintTimer;
        _hintTimer.Start();
    }

    private void OnHintTimer(object? sender, EventArgs e)
    {
        _hintTimer?.Stop();
        HideHint();
    }

    private async Task AutoStartAsync(AttachMode mode, CancellationToken cancellationToken)
    {
        try
        {
            var pid = _gameProcessId;
            // Checks every 1.5 seconds for up to 90 seconds, which is 60 checks, and stops early
            // when the token is cancelled.
            for (var waited = 0; waited < 90000 && pid.HasValue && !cancellationToken.IsCancellationRequested; waited += 1500)
            {
                // The player may have started translating before the window came up: never attach twice.
                if (_attachedOnce)
                {
                    return;
                }

                // FindMainWindow returns 0 while the game has no main window yet.
                if (GameWindowLocator.FindMainWindow(pid.Value) != 0)
                {
                    // After the window appears, a further 2.5 second wait lets the game settle;
                    // _attachedOnce is checked again because the player may have pressed a key
                    // during it.
                    await Task.Delay(2500, cancellationToken);
                    if (!_attachedOnce)
                    {
                        // automatic: true keeps the start hint on screen. The call runs on the
                        // dispatcher because it creates windows and registers areas.
                        await _application.Dispatcher.InvokeAsync(() => AttachFromHotkeyAsync(mode, automatic: true));
                    }

                    return;
                }

                await Task.Delay(1500, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // the session ended before the game ever came up
        }
    }

    /// <summary>Says which keys work now.</summary>
    private void ShowHint(bool hasSavedRegion, GlobalHotkeys hotkeys)
    {
        // This hint has no title; its text names the current Toggle key, read from the bindings.
        _hint?.Close();
        _hint = new StartHintOverlayWindow(
            _bindings,
            hasSavedRegion,
            hotkeys.Unavailable,
            new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight),
            null,
            "یا فقط " + _bindings[TranslationHotkeyAction.Toggle].Text + " را بزنید تا کل صفحه ترجمه شود؛ انتخاب شما برای دفعه\u200Cی بعد به\u200Cخاطر سپرده می\u200Cشود.");
        _hint.Show();
    }

    /// <summary>
    /// What a capture key does: attach to the game, take the whole window, the saved
    /// areas or newly picked ones, and start translating. Failures are reported rather
    /// than raised.
    /// </summary>
    private async Task AttachFromHotkeyAsync(AttachMode mode, bool automatic = false)
    {
        // Selection: a capture key again replaces what the player is drawing or editing,
        // and pressing the editor key again leaves it alone rather than drawing a second one.
        if (Volatile.Read(ref _attaching) == 1 && mode == AttachMode.Editor && _pipeline?.IsSelecting == true)
        {
            return;
        }

        // Any other capture key during an attach cancels the running selection and records its
        // mode. The selection then returns null, the running call logs that it was replaced, and
        // the finally block starts the new mode.
        if (Volatile.Read(ref _attaching) == 1 && _pipeline?.CancelRegionSelection() == true)
        {
            _supersededRequest = mode;
            return;
        }

        // If no selection was cancelled, a press during an attach is dropped; the exchange also
        // claims the flag for this call.
        if (Interlocked.Exchange(ref _attaching, 1) == 1)
        {
            return;
        }

        try
        {
            var pipeline = _pipeline;
            var parameters = _parameters;
            if (pipeline is null || parameters is null)
            {
                return;
            }

            var ownerHandle = EnsurePickerOwner();
            // ConfigureAwait(true) keeps each continuation on the dispatcher, because the steps
            // that follow touch windows, the pipeline and UI-owned fields.
            var gameWindow = await ResolveGameWindowAsync(_gameProcessId).ConfigureAwait(true);
            // Borderless is applied only to a game window that was found, and only when the
            // player's settings ask for it.
            if (parameters.AutoBorderless && gameWindow != 0)
            {
                ApplyBorderless(gameWindow);
            }

            // Without a known game window the player picks one, over the raised owner.
            if (gameWindow == 0)
            {
                ForegroundWindows.Raise(ownerHandle);
            }

            var attach = await pipeline.AttachAsync(ownerHandle, gameWindow).ConfigureAwait(true);
            if (attach.IsFailure)
            {
                Console.Error.WriteLine(attach.Error.Message);
                return;
            }

            // Whole always uses the whole window, and Saved uses the active layout's areas.
            // Editor, or Saved with no saved areas, opens the area editor.
            CaptureAreas chosenAreas;
            if (mode == AttachMode.Whole)
            {
                chosenAreas = CaptureAreas.Whole;
            }
            else if (mode == AttachMode.Saved && SavedNow is { } saved)
            {
                chosenAreas = saved;
            }
            else
            {
                // The editor works on all of the player's layouts and returns them edited; null
                // means the selection was cancelled, replaced by a newer key, or had no frame.
                var chosen = await pipeline.SelectRegionAsync(ownerHandle, _layouts, true).ConfigureAwait(true);
                if (chosen is null)
                {
                    var cancellation = _supersededRequest;
                    Console.WriteLine(cancellation is not null ? "selection     : replaced by a newer hotkey" :
                        pipeline.LastSelectionCancelled ? "selection     : cancelled by the player" : CaptureErrors.NoFrame.Message);
                    return;
                }

                // Edited layouts become current and are published, so the launcher can keep them
                // for later sessions.
                _layouts = chosen;
                chosenAreas = chosen.Active.Areas;
                if (_server is not null)
                {
                    await _server.PublishAreaProfilesAsync(_layouts).ConfigureAwait(true);
                }
            }

            // An automatic start leaves the auto-start hint to its own timer; a key press closes
            // it at once.
            if (!automatic)
            {
                HideHint();
            }
            // A choice that reads nothing is not remembered, so the next start does not reuse it.
            if (!chosenAreas.ReadsNothing)
            {
                // Anything other than the whole window is remembered as saved, including areas
                // just drawn in the editor.
                RememberMode(chosenAreas.IsWholeWindow ? AttachMode.Whole : AttachMode.Saved);
            }
            pipeline.Begin(chosenAreas, ToAppearance(parameters), ToOverlayFont(parameters));
            // Set only after Begin, so RequireTranslating and AutoStartAsync treat the session as
            // running only once capture has actually started.
            _attachedOnce = true;
            // The bounding rectangle of the active areas is used only for the region log line
            // below.
            var usedRegion = chosenAreas.Active.Bounding;
            ShowModeNotice(chosenAreas.ReadsNothing ? "همه\u200Cی ناحیه\u200Cها غیرفعال\u200Cاند؛ چیزی ترجمه نمی\u200Cشود"
                : chosenAreas.IsWholeWindow ? "حالت ترجمه: کل پنجره\u200Cی بازی"
                : chosenAreas.Active.RequiresMask ? $"حالت ترجمه: {chosenAreas.Active.Includes.Count} ناحیه\u200Cی ترجمه، {chosenAreas.Active.Excludes.Count} ناحیه\u200Cی حذفی"
                : "حالت ترجمه: ناحیه\u200Cی انتخاب\u200Cشده");

            // The state reaches Translating only on this success path; failures return earlier and
            // leave it unchanged.
            _state = TranslationAgentState.Translating;
            if (_server is not null)
            {
                await _server.PublishStateAsync(TranslationAgentState.Translating).ConfigureAwait(true);
            }

            Console.WriteLine("capturing      : " + pipeline.CapturedWindowName +
                              (gameWindow == 0 ? "  (picked by the player)" : "  (the launched game, no picker)"));
            Console.WriteLine(usedRegion.IsFull ? "region         : whole window"
                : $"region         : {usedRegion.Width:P0} x {usedRegion.Height:P0} at {usedRegion.Left:P0},{usedRegion.Top:P0}");
            if (chosenAreas.Active.RequiresMask)
            {
                Console.WriteLine($"areas          : {chosenAreas.Active.Includes.Count} to read, {chosenAreas.Active.Excludes.Count} ignored");
            }
        }
        catch (Exception error) when (error is COMException or InvalidOperationException)
        {
            Console.Error.WriteLine("اتصال Capture شکست خورد: " + error.Message);
        }
        finally
        {
            // The flag is released before the replay is queued, so the replayed call can claim it.
            Volatile.Write(ref _attaching, 0);

            if (_supersededRequest is { } replacement)
            {
                _supersededRequest = null;

                // A new key pressed before the previous one finished must not
                // count as ignored; it runs now that this one is done.
                _ = _application.Dispatcher.InvokeAsync(
                    () => AttachFromHotkeyAsync(replacement));
            }
        }
    }

    private void OnHotkey(TranslationHotkeyAction action)
    {
        Console.WriteLine($"hotkey         : {action} ({_bindings[action]})");
        // Async actions are started without awaiting them, so the hotkey handler returns at once;
        // each one reports its own outcome.
        switch (action)
        {
            case TranslationHotkeyAction.Help:
                ToggleHelp();
                break;
            case TranslationHotkeyAction.WholeWindow:
                _ = AttachFromHotkeyAsync(AttachMode.Whole);
                break;
            case TranslationHotkeyAction.SavedAreas:
                _ = AttachFromHotkeyAsync(AttachMode.Saved);
                break;
            case TranslationHotkeyAction.NewArea:
                _ = AttachFromHotkeyAsync(AttachMode.Editor);
                break;
            case TranslationHotkeyAction.Toggle:
                ToggleTranslation();
                break;
            case TranslationHotkeyAction.ClearAreas:
                _ = ClearAreasAsync();
                break;
            case TranslationHotkeyAction.CycleTranslator:
                CycleTranslator();
                break;
            case TranslationHotkeyAction.CycleOcr:
                _ = CycleOcrAsync();
                break;
            case TranslationHotkeyAction.CycleTextAlignment:
                CycleTextAlignment();
                break;
            case TranslationHotkeyAction.TextColorMode:
                ToggleTextColorMode();
                break;
            case TranslationHotkeyAction.FontSmaller:
            case TranslationHotkeyAction.FontLarger:
                // The two keys share one method: larger passes +1 and smaller passes -1, and the
                // pipeline applies the step.
                AdjustFont(action == TranslationHotkeyAction.FontLarger ? +1 : -1);
                break;
            case TranslationHotkeyAction.BackgroundMore:
            case TranslationHotkeyAction.BackgroundLess:
                AdjustBackground(action == TranslationHotkeyAction.BackgroundMore ? +1 : -1);
                break;
            case TranslationHotkeyAction.NextAreaProfile:
                _ = NextAreaProfileAsync();
                break;
            case TranslationHotkeyAction.SaveAppearance:
                _ = SaveAppearanceAsync();
                break;
        }
    }

    /// <summary>True when a running session exists; otherwise says how to start one.</summary>
    private bool RequireTranslating()
    {
        // Both checks are needed: a pipeline may exist before any attach, and _attachedOnce may
        // still be set while the pipeline is being cleared.
        if (_attachedOnce && _pipeline is not null)
        {
            return true;
        }

        Feedback($"اول ترجمه را شروع کنید: {_bindings[TranslationHotkeyAction.WholeWindow]} یا {_bindings[TranslationHotkeyAction.SavedAreas]}");
        return false;
    }

    private void ToggleTranslation()
    {
        // Toggle before the first attach starts translation instead of pausing it.
        if (!_attachedOnce && _pipeline is not null)
        {
            // Not started yet: start now in the remembered mode, or on the saved areas, or the whole window.
            _ = AttachFromHotkeyAsync(ReadRememberedMode() ?? (SavedNow is null ? AttachMode.Whole : AttachMode.Saved));
            return;
        }

        if (!RequireTranslating())
        {
            return;
        }

        var pipeline = _pipeline!;
        // Passing IsPaused flips the state: a paused pipeline is activated and a running one is
        // paused. The lines after it read IsPaused again, so they report the new state.
        pipeline.SetActive(pipeline.IsPaused);
        Feedback(pipeline.IsPaused ? "ترجمه غیرفعال شد" : "ترجمه فعال شد");
        Console.WriteLine("toggle         : " + (pipeline.IsPaused ? "paused" : "resumed"));
    }

    private void CycleTextAlignment()
    {
        if (!RequireTranslating())
        {
            return;
        }

        // A null result from the pipeline gives no feedback; a name is shown only when there is
        // one.
        if (_pipeline!.CycleTextAlignment() is { } alignmentName)
        {
            Feedback("چیدمان متن: " + alignmentName);
        }
    }

    private void ToggleTextColorMode()
    {
        if (!RequireTranslating())
        {
            return;
        }

        if (_pipeline!.ToggleTextColorMode() is { } colors)
        {
            Feedback(colors ? "رنگ متن: خودکار (از متن اصلی)" : "رنگ متن: دستی (رنگ تنظیمات)");
        }
    }

    private void AdjustFont(int direction)
    {
        if (!RequireTranslating())
        {
            return;
        }

        if (_pipeline!.AdjustFont(direction) is { } scalePercent)
        {
            Feedback("اندازه\u200Cی فونت: " + scalePercent);
        }
    }

    private void AdjustBackground(int direction)
    {
        if (!RequireTranslating())
        {
            return;
        }

        if (_pipeline!.AdjustBackground(direction) is { } opacity)
        {
            // Opacity 0 is shown as a transparent background. Other values are printed with no
            // decimals in the fa-IR culture, so the digits are Persian.
            Feedback(opacity == 0 ? "پس\u200Cزمینه: شفاف (بدون پس\u200Cزمینه)" : "پس\u200Cزمینه: " + opacity.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("fa-IR")) + "٪ پررنگی");
        }
    }

    /// <summary>
    /// Forgets the active areas and goes back to the whole window; a running session
    /// switches at once.
    /// </summary>
    private async Task ClearAreasAsync()
    {
        // This is evaluated before the layouts change. It counts saved areas, or a running session
        // that is reading areas rather than the whole window.
        var hadSaved = SavedNow is not null || _pipeline?.CurrentAreas.IsWholeWindow == false;
        // Only the active layout's areas become the whole window; the result is published so the
        // launcher keeps it.
        _layouts = _layouts.WithActiveAreas(CaptureAreas.Whole);
        if (_server is not null)
        {
            await _server.PublishAreaProfilesAsync(_layouts).ConfigureAwait(true);
        }

        // A running session restarts at once on the whole window; otherwise only the saved layouts
        // change.
        if (_attachedOnce && _pipeline is { } pipeline && _parameters is { } parameters)
        {
            pipeline.Begin(CaptureAreas.Whole, ToAppearance(parameters), ToOverlayFont(parameters));
            Feedback("همه\u200Cی ناحیه\u200Cها حذف شد؛ کل پنجره ترجمه می\u200Cشود");
        }
        else
        {
            Feedback(hadSaved ? "همه\u200Cی ناحیه\u200Cهای ذخیره\u200Cشده حذف شد" : "ناحیه\u200Cای ذخیره نشده است");
        }
        Console.WriteLine("areas          : cleared by the player");
    }

    /// <summary>
    /// Any kind not listed falls through to the free service's label.
    /// </summary>
    private static string ProviderName(TranslationProviderKind kind) => kind switch
    {
        TranslationProviderKind.Gemini => "Gemini",
        TranslationProviderKind.OpenAi => "OpenAI",
        TranslationProviderKind.GapGpt => "GapGPT",
        _ => "گوگل (رایگان)"
    };

    /// <summary>
    /// Any kind other than the two listed is labelled Tesseract.
    /// </summary>
    private static string ReaderName(TranslationOcrEngine kind) => kind switch
    {
        TranslationOcrEngine.Windows => "ویندوز (Windows OCR)",
        TranslationOcrEngine.Rapid => "Rapid",
        _ => "Tesseract"
    };

    private void CycleTranslator()
    {
        if (!RequireTranslating() || _parameters is not { } parameters)
        {
            return;
        }

        // The translators the player gave keys for, or else the one in the parameters,
        // with the free one after it.
        var choices = parameters.Providers is { Count: > 0 } saved ? saved
            : parameters.Provider != TranslationProviderKind.GoogleFree && !string.IsNullOrWhiteSpace(parameters.ApiKey)
                ? new[] { new ProviderChoice(parameters.Provider, parameters.ApiKey, parameters.ProviderModel, parameters.ProviderBaseUrl), new ProviderChoice(TranslationProviderKind.GoogleFree, null!, null!, null!) }
                : new[] { new ProviderChoice(TranslationProviderKind.GoogleFree, null!, null!, null!) };
        // With a single choice there is nothing to cycle to, so the player is told to add a key.
        if (choices.Count < 2)
        {
            Feedback("فقط سرویس گوگل (رایگان) تنظیم شده؛ کلید Gemini یا OpenAI را در تنظیمات فارسی\u200Cساز وارد کنید");
            return;
        }

        var pipeline = _pipeline!;
        // With choices [A, free] and A current, the index is 0 and the next choice is free. If the
        // current provider is not in the list, FindIndex gives -1 and the first choice is used.
        var index = choices.ToList().FindIndex(c => c.Kind == pipeline.CurrentProvider);
        var next = choices[(index + 1) % choices.Count];
        // The result is shown either way; on failure the current provider stays in use.
        var result = pipeline.SwitchProvider(next.Kind, next.ApiKey, next.Model, next.BaseUrl);
        Feedback(result.IsSuccess ? "سرویس ترجمه: " + ProviderName(next.Kind) : "تغییر سرویس ترجمه ممکن نشد: " + result.Error.Message);
        Console.WriteLine("translator     : " + (result.IsSuccess ? ProviderName(next.Kind) : "switch failed"));
    }

    private async Task NextAreaProfileAsync()
    {
        // Cycling needs at least two layouts; with one, the player is told to create another in
        // the editor.
        if (_layouts.Items.Count < 2)
        {
            Feedback("فقط یک مجموعه\u200Cی ناحیه دارید؛ در ویرایشگر ناحیه «مجموعه\u200Cی جدید» بسازید");
            return;
        }

        _layouts = _layouts.Next();
        if (_server is not null)
        {
            await _server.PublishAreaProfilesAsync(_layouts).ConfigureAwait(true);
        }

        // The position is shown from 1, so ActiveIndex 0 of 3 layouts reads as 1 of 3.
        var position = $"{_layouts.ActiveIndex + 1} از {_layouts.Items.Count}";
        if (_attachedOnce && _pipeline is { } pipeline && _parameters is { } parameters)
        {
            // In a running session the new layout's areas replace the current ones at once, even
            // if that layout reads nothing.
            pipeline.Begin(_layouts.Active.Areas, ToAppearance(parameters), ToOverlayFont(parameters));
            Feedback(_layouts.Active.Areas.ReadsNothing ? $"مجموعه\u200Cی «{_layouts.Active.Name}» ({position}): همه\u200Cی ناحیه\u200Cهایش غیرفعال است" : $"مجموعه\u200Cی ناحیه: {_layouts.Active.Name} ({position})");
        }
        else
        {
            Feedback($"مجموعه\u200Cی ناحیه: {_layouts.Active.Name} ({position}) — با کلید ترجمه\u200Cی ناحیه\u200Cها شروع کنید");
        }
        Console.WriteLine($"areas          : layout \"{_layouts.Active.Name}\" ({position})");
    }

    private async Task SaveAppearanceAsync()
    {
        if (!RequireTranslating())
        {
            return;
        }

        // With no current look or no server, nothing is published and no feedback is shown.
        if (_pipeline!.CurrentLook is not { } snapshot || _server is null)
        {
            return;
        }

        await _server.PublishAppearanceAsync(snapshot).ConfigureAwait(true);
        Feedback("فونت و پس\u200Cزمینه\u200Cی فعلی در تنظیمات ذخیره شد");
    }

    /// <summary>Shows what a key did, as brief text and — if wanted — a short sound.</summary>
    private void Feedback(string text)
    {
        // Every key action that reports back goes through here; the sound plays only when the
        // player's settings ask for it.
        ShowModeNotice(text);
        if (_parameters?.HotkeySound == true)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
    }

    /// <summary>
    /// Moves on to the next reader that actually loads; one that fails to load is
    /// skipped rather than swallowing the key press.
    /// </summary>
    private async Task CycleOcrAsync()
    {
        // The short-circuit means the flag is taken only while translating; a press during a
        // switch is dropped.
        if (!RequireTranslating() || Interlocked.Exchange(ref _switchingReader, 1) == 1)
        {
            return;
        }

        try
        {
            var pipeline = _pipeline!;
            var order = new[] { TranslationOcrEngine.Windows, TranslationOcrEngine.Tesseract, TranslationOcrEngine.Rapid };
            // A reader not in the list gives -1; Math.Max turns it into 0, so the first candidate
            // is Tesseract.
            var start = Array.IndexOf(order, pipeline.CurrentOcrEngine);
            for (var step = 1; step <= order.Length; step++)
            {
                // From Windows the candidates are Tesseract and then Rapid; reaching the current
                // reader again ends the loop.
                var candidate = order[(Math.Max(start, 0) + step) % order.Length];
                if (candidate == pipeline.CurrentOcrEngine)
                {
                    break;
                }

                Feedback("در حال بارگذاری موتور " + ReaderName(candidate) + "…");
                // A failed load logs its error and moves on to the next candidate instead of
                // ending the key press.
                var switched = await pipeline.SwitchOcrEngineAsync(candidate);
                if (switched.IsSuccess)
                {
                    Feedback("موتور خواندن متن: " + ReaderName(candidate));
                    Console.WriteLine("reader         : " + ReaderName(candidate));
                    return;
                }

                Console.WriteLine("reader         : " + ReaderName(candidate) + " unavailable - " + switched.Error.Message);
            }

            // Reached only when every other reader failed to load; the current reader stays in
            // use.
            Feedback("موتور دیگری برای تغییر در دسترس نیست");
        }
        finally
        {
            // Released in finally, so a thrown error does not leave reader switching blocked for
            // the rest of the session.
            Volatile.Write(ref _switchingReader, 0);
        }
    }

    private void ToggleHelp()
    {
        // A second press of the help key closes the panel.
        if (_help is not null)
        {
            HideHelp();
            return;
        }

        // The panel goes on the monitor of the captured window.
        var placement = _pipeline is not null && _pipeline.CapturedWindowHandle != 0
            ? GameWindowGeometry.TryGetPlacement(_pipeline.CapturedWindowHandle) : null;
        var monitor = placement?.Monitor ?? new ScreenRectDiu(0, 0,
            SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

        _help = new HelpOverlayWindow(_bindings, _hotkeys?.Unavailable ?? [],
            new Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
        _help.Show();

        // The panel closes by itself after 25 seconds. The handler is removed and added again so
        // only one stays attached, and the timer is restarted for each opening.
        _helpTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        _helpTimer.Tick -= OnHelpTimer;
        _helpTimer.Tick += OnHelpTimer;
        _helpTimer.Stop();
        _helpTimer.Start();
    }

    private void OnHelpTimer(object? sender, EventArgs e) => HideHelp();

    private void HideHelp()
    {
        _helpTimer?.Stop();
        _help?.Close();
        _help = null;
    }

    /// <summary>
    /// The main window of the process the launcher started, waited for a little while
    /// since it may not be up yet. Without one the player picks the window to capture.
    /// </summary>
    private static async Task<nint> ResolveGameWindowAsync(int? gameProcessId)
    {
        // No process id gives 0, which makes the caller raise the owner window and let the player
        // pick one.
        if (gameProcessId is not { } pid)
        {
            return 0;
        }

        // At most six tries 400 ms apart, about 2.4 seconds in all, before falling back to the
        // picker.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var handle = GameWindowLocator.FindMainWindow(pid);
            if (handle != 0)
            {
                return handle;
            }

            await Task.Delay(400).ConfigureAwait(true);
        }

        return 0;
    }

    /// <summary>
    /// The player's saved areas, or the single saved region taken as areas.
    /// </summary>
    private static CaptureAreas? SavedAreas(SessionParameters parameters) =>
        parameters.CaptureAreas ?? (parameters.CaptureRegion is { } region ? CaptureAreas.FromSingle(region) : null);

    /// <summary>
    /// Asks the game's window to take the screen without its frame, once per session,
    /// and says when it did or why it could not.
    /// </summary>
    private void ApplyBorderless(nint window)
    {
        // The apply happens at most once per session, because a successful apply keeps _borderless
        // set until RestoreBorderless.
        if (_borderless is not null)
        {
            return;
        }

        var outcome = GameWindowBorderless.TryApply(window, out var saved);
        Console.WriteLine($"borderless     : {outcome}");
        switch (outcome)
        {
            // Only a successful apply keeps the saved state and starts the watch. The other listed
            // outcomes show a notice, and any other outcome is only logged.
            case BorderlessOutcome.Applied:
                _borderless = saved;
                _borderlessReassertions = 0;
                StartBorderlessWatch(window);
                break;
            case BorderlessOutcome.AlreadyBorderless:
                ShowModeNotice("پنجره\u200Cی بازی از قبل بدون حاشیه است");
                break;
            case BorderlessOutcome.AccessDenied:
                ShowModeNotice("بازی با دسترسی بالاتر اجرا شده؛ تبدیل به بدون\u200Cحاشیه ممکن نشد");
                break;
        }
    }

    /// <summary>
    /// Some games put their frame back after startup, so borderless is asked for again
    /// a few times by itself; the watch ends with the session's restore.
    /// </summary>
    private void StartBorderlessWatch(nint window)
    {
        _borderlessWatch?.Stop();
        _borderlessWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _borderlessWatch.Tick += (_, _) =>
        {
            // The check does nothing after a restore or while the game keeps its frame off.
            if (_borderless is null || !GameWindowBorderless.ChromeReturned(window))
            {
                return;
            }

            // After three reapplies the watch stops and leaves the game's frame as it is.
            if (_borderlessReassertions >= 3)
            {
                _borderlessWatch?.Stop();
                Console.WriteLine("borderless     : the game keeps restoring its frame; leaving it");
                return;
            }

            _borderlessReassertions++;
            _ = GameWindowBorderless.TryApply(window, out _);
        };
        _borderlessWatch.Start();
    }

    private void RestoreBorderless()
    {
        _borderlessWatch?.Stop();
        _borderlessWatch = null;
        if (_borderless is { } saved)
        {
            // The field is cleared before restoring, so a watch tick at that moment sees null and
            // does not reapply.
            _borderless = null;
            if (GameWindowBorderless.Restore(saved))
            {
                Console.WriteLine("borderless     : window restored");
            }
        }
    }

    private void HideHint()
    {
        _hint?.Close();
        _hint = null;
    }

    private void ShowModeNotice(string text)
    {
        // The notice window is reused and spans the primary screen.
        _notice ??= new OverlayWindow(true);
        _notice.SetArea(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        _notice.SetStatus(text);
        _notice.Show();
        _noticeTimer ??= CreateNoticeTimer();
        // Stopping before starting gives each new notice its full 4 seconds, even when one is
        // already showing.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private DispatcherTimer CreateNoticeTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticeSeconds) };
        // The closure stops its own timer; HideModeNotice then closes the window, and the next
        // notice creates a new one.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            HideModeNotice();
        };

        return timer;
    }

    private void HideModeNotice()
    {
        _noticeTimer?.Stop();
        _notice?.Close();
        _notice = null;
    }

    /// <summary>
    /// An invisible window that owns the hotkeys and the picker; it is shown once when
    /// created and closed with the session.
    /// </summary>
    private nint EnsurePickerOwner()
    {
        if (_pickerOwner is null)
        {
            // Zero opacity, 1x1 size and no taskbar entry keep it invisible; Topmost keeps it
            // above the game when it is raised for picking.
            _pickerOwner = new Window
            {
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                Width = 1,
                Height = 1,
                Left = 0,
                Top = 0,
                Opacity = 0,
                Topmost = true,
                Title = "Lumora"
            };

            _pickerOwner.Show();
        }

        // EnsureHandle returns the window's native handle, which is the owner for hotkey
        // registration and the picker.
        return new WindowInteropHelper(_pickerOwner).EnsureHandle();
    }

    /// <summary>
    /// Only the values taken from SessionParameters change between sessions; the other arguments
    /// are literals that are the same for every session.
    /// </summary>
    private static AgentOptions ToAgentOptions(SessionParameters parameters) =>
        new(
            AgentMode.Capture,
            null,
            parameters.SourceLanguage,
            false,
            false,
            parameters.MinIntervalMs,
            false,
            parameters.CaptureRegion,
            false,
            true,
            true,
            true,
            parameters.MinConfidence,
            parameters.KeepConfidence,
            parameters.WordMinConfidence,
            parameters.MinWordCoverage,
            parameters.SameTextSimilarity,
            1f,
            Imaging.PreprocessMode.Off,
            parameters.OcrEngine,
            24,
            3,
            parameters.OcrThreads,
            parameters.OcrEngine != TranslationOcrEngine.Rapid,
            parameters.TargetLanguage,
            true,
            null,
            false,
            parameters.ContentId,
            parameters.AutoTextStyle,
            (TranslationTextAlignment)parameters.TextAlignment,
            parameters.Provider,
            parameters.ApiKey,
            parameters.ProviderModel,
            parameters.ProviderBaseUrl,
            parameters.StyleBrief);

    /// <summary>
    /// A missing family name falls back to a fixed default; the path and bold setting pass through
    /// unchanged.
    /// </summary>
    private static TranslationOverlayFont ToOverlayFont(SessionParameters parameters) => new(
        parameters.OverlayFontPath,
        parameters.OverlayFontFamily ?? "Vazirmatn",
        parameters.OverlayBold);

    /// <summary>The player's settings as the renderer takes them; nothing else.</summary>
    private static TranslationSettings ToAppearance(SessionParameters parameters) => TranslationSettings.Default with
    {
        FontSizePx = parameters.OverlayFontSizePx,
        TextColorArgb = parameters.OverlayTextColorArgb,
        BackgroundColorArgb = parameters.OverlayBackgroundArgb,
        MinIntervalMs = parameters.MinIntervalMs,
        OcrEngine = parameters.OcrEngine,
        AutoTextStyle = parameters.AutoTextStyle,
        TextAlignment = (TranslationTextAlignment)parameters.TextAlignment,
        FontScale = parameters.OverlayFontScale,
        AutoTextColor = parameters.OverlayAutoTextColor,
        AutoBackgroundColor = parameters.OverlayAutoBackground
    };

    /// <summary>
    /// Splits a packed ARGB value into bytes: 0x80FF0000 gives alpha 128, red 255, green 0 and blue
    /// 0.
    /// </summary>
    private static System.Windows.Media.Color FromArgb(uint argb) => Color.FromArgb(
        (byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));

    private async Task StopSessionAsync(CancellationToken cancellationToken)
    {
        _state = TranslationAgentState.Stopping;
        // Flushing here and again inside CloseSessionAsync is harmless: the second flush sends
        // only what remains.
        await FlushCacheAsync().ConfigureAwait(false);
        await CloseSessionAsync().ConfigureAwait(false);
        _state = TranslationAgentState.Stopped;
    }

    private async Task CloseSessionAsync()
    {
        try
        {
            // Windows, timers, borderless state and hotkeys belong to the UI thread, so they are
            // torn down there; this throws cancellation if the dispatcher is already shutting
            // down.
            await _application.Dispatcher.InvokeAsync(() =>
            {
                HideHint();
                HideHelp();
                HideModeNotice();
                RestoreBorderless();
                _hotkeys?.Dispose();
                _hotkeys = null;
            });
        }
        catch (OperationCanceledException)
        {
            // already shutting down
        }

        _attachedOnce = false;
        // The final flush comes before the flushers are disposed, so pending changes are sent
        // while they still can be.
        await FlushCacheAsync().ConfigureAwait(false);
        if (_flusher is not null)
        {
            await _flusher.DisposeAsync().ConfigureAwait(false);
            _flusher = null;
        }

        if (_glossaryFlusher is not null)
        {
            await _glossaryFlusher.DisposeAsync().ConfigureAwait(false);
            _glossaryFlusher = null;
        }

        if (_usageReporter is not null)
        {
            await _usageReporter.DisposeAsync().ConfigureAwait(false);
            _usageReporter = null;
        }

        // The fields are cleared before the pipeline stops, so handlers that check _pipeline or
        // _parameters see no session from now on.
        var pipeline = _pipeline;
        _pipeline = null;
        _parameters = null;
        if (pipeline is not null)
        {
            await pipeline.StopAsync().ConfigureAwait(false);
            // The cache statistics are printed only when the pipeline had a translator.
            if (pipeline.Translator is not null)
            {
                Console.WriteLine($"cache          : {pipeline.Cache.Hits} hits, {pipeline.Cache.Misses} misses, " +
                                  $"{pipeline.Cache.Count} entries held, {pipeline.Cache.Preloaded} preloaded, {pipeline.Cache.DirtyCount} unsent");
            }
            pipeline.Dispose();
        }

        try
        {
            await _application.Dispatcher.InvokeAsync(() =>
            {
                // The owner window is closed last, after the hotkeys registered against it were
                // disposed above.
                _pickerOwner?.Close();
                _pickerOwner = null;
            });
        }
        catch (OperationCanceledException)
        {
            // already shutting down
        }
    }

    /// <summary>
    /// Ends the agent once the launcher has gone away, so it does not outlive it.
    /// </summary>
    private void RequestShutdown()
    {
        // The check keeps repeated disconnect events from cancelling more than once.
        if (!_shutdown.IsCancellationRequested)
        {
            _shutdown.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The session is closed before the token source is disposed, because closing may still run
        // code that reads it.
        await CloseSessionAsync().ConfigureAwait(false);
        _shutdown.Dispose();
    }

    private enum AttachMode
    {
        Whole,
        Saved,
        /// <summary>
        /// Opens the area editor to draw or edit areas instead of using saved ones.
        /// </summary>
        Editor
    }
}
