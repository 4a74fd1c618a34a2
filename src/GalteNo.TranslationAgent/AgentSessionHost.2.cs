/*
 * Hosts one translation session for a launcher that talks to the agent through a named-pipe IPC
 * server. RunAsync hands the server the session callbacks and a state getter, then waits until a
 * launcher disconnect cancels the shutdown token, and finally closes the session.
 * StartSessionAsync builds the OCR engine and the pipeline and starts the cache, glossary and
 * usage publishers; the warm-up, style and notice callbacks fail until it has succeeded.
 * BeginCaptureAsync registers the global hotkeys and shows a start hint, and from then on hotkey
 * presses drive capture attachment, area choice, provider and reader switching, and overlay
 * appearance. _pipeline and _parameters are set together on start and cleared together on close,
 * and all window work is marshalled onto the application dispatcher. Stopping flushes glossary and
 * cache entries to the launcher before the flushers and the pipeline are disposed.
 */
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Imaging;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Overlay;
using GalteNo.TranslationAgent.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.TranslationAgent;

/// <summary>
/// DisposeAsync runs the same CloseSessionAsync path as a stop, so disposing the host releases
/// windows, hotkeys, publishers and the pipeline, then the shutdown token source.
/// </summary>
internal sealed class AgentSessionHost : IAsyncDisposable
{
    /// <summary>
    /// Capacity given to the pipeline's persistent translation cache; the warm-up log reports the
    /// held count against it, for example 1200/5000.
    /// </summary>
    private const int PersistentCacheCapacity = 5000;
    /// <summary>
    /// Seconds the notice line stays up after the latest ShowModeNotice call; each new notice
    /// restarts this countdown.
    /// </summary>
    private const double NoticeSeconds = 4;

    private readonly Application _application;
    private readonly bool _verboseEngine;
    /// <summary>
    /// Cancelled by RequestShutdown when the launcher disconnects; its token is what ends
    /// server.RunAsync in RunAsync.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// Non-null only between a successful StartSessionAsync and CloseSessionAsync; callbacks copy
    /// it to a local before checking it, so one check covers every later use.
    /// </summary>
    private TranslationPipeline? _pipeline;
    /// <summary>
    /// Set and cleared together with _pipeline; several methods require both to be present before
    /// doing anything.
    /// </summary>
    private SessionParameters? _parameters;
    private TranslationIpcServer? _server;
    /// <summary>
    /// Window state saved by a successful borderless conversion; while it is set, ApplyBorderless
    /// does nothing and RestoreBorderless puts the frame back.
    /// </summary>
    private BorderlessState? _borderless;
    private System.Windows.Threading.DispatcherTimer? _borderlessWatch;
    /// <summary>
    /// How many times the watch timer has re-applied borderless in this session; capped at 3.
    /// </summary>
    private int _borderlessReassertions;
    private CacheFlusher? _flusher;
    private GlossaryFlusher? _glossaryFlusher;
    private UsageReporter? _usageReporter;

    /// <summary>Saved areas that are not the whole window, for the saved-region hotkey.</summary>
    private CaptureAreas? SavedNow =>
        _layouts.Active.Areas.IsWholeWindow ? null : _layouts.Active.Areas;

    private Window? _pickerOwner;
    private GlobalHotkeys? _hotkeys;
    /// <summary>
    /// Starts as a single profile with no saved areas; replaced from the session in
    /// BeginCaptureAsync and by every editor pick, area-set cycle and clear, each of which
    /// publishes the new value.
    /// </summary>
    private AreaProfiles _layouts = AreaProfiles.FromSingle(null);
    private TranslationHotkeys _bindings = TranslationHotkeys.Default;
    private StartHintOverlayWindow? _hint;
    private OverlayWindow? _notice;
    private System.Windows.Threading.DispatcherTimer? _noticeTimer;
    /// <summary>
    /// 0 or 1, changed only with Interlocked and Volatile; it is 1 for the whole duration of one
    /// AttachFromHotkeyAsync run.
    /// </summary>
    private int _attaching;
    /// <summary>
    /// Null when no launched game is known; ResolveGameWindowAsync then returns zero and the player
    /// picks the window.
    /// </summary>
    private int? _gameProcessId;
    /// <summary>
    /// True once pipeline.Begin has run after an attach; RequireTranslating uses it to refuse
    /// appearance and switching hotkeys before capture has started.
    /// </summary>
    private bool _attachedOnce;
    /// <summary>
    /// The mode of a hotkey press that cancelled a selection in progress; the finally block of
    /// AttachFromHotkeyAsync replays it and clears it.
    /// </summary>
    private AttachMode? _supersededRequest;
    private HelpOverlayWindow? _help;
    private System.Windows.Threading.DispatcherTimer? _helpTimer;
    /// <summary>
    /// 0 or 1 flag that drops reader-cycle presses while an engine load is still running.
    /// </summary>
    private int _switchingReader;
    /// <summary>
    /// Reported to the launcher through the getter lambda passed to the server.
    /// </summary>
    private TranslationAgentState _state = TranslationAgentState.Ready;

    public AgentSessionHost(Application application, bool verboseEngine)
    {
        _application = application;
        _verboseEngine = verboseEngine;
    }

    public async Task RunAsync()
    {
        // The server calls back into this host for start, stop, capture and warm-up requests;
        // await using disposes it when RunAsync leaves.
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
        // A launcher disconnect cancels _shutdown, which ends the server.RunAsync call below.
        server.ClientDisconnected += (_, _) => RequestShutdown();

        _state = TranslationAgentState.Ready;

        Console.WriteLine("pipe           : TelneLix (maxInstances=1)");
        Console.WriteLine("waiting        : for the launcher to connect...");

        server.ClientConnected += (_, _) => Console.WriteLine("connected      : launcher attached");
        server.StopRequested += (_, _) => Console.WriteLine("stop           : requested by launcher");

        // After this returns CloseSessionAsync runs even if StopSessionAsync already closed the
        // session; each release in it is guarded by a null check or a null-conditional call, so
        // nothing is released twice.
        await server.RunAsync(_shutdown.Token).ConfigureAwait(false);

        Console.WriteLine("disconnected   : shutting down");

        await CloseSessionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the OCR engine and the pipeline: everything that can fail before the game is known.
    /// </summary>
    private async Task<Result> StartSessionAsync(SessionParameters parameters, CancellationToken cancellationToken)
    {
        _state = TranslationAgentState.Starting;

        // Native engine output is silenced unless the host was created with verbose engine
        // logging.
        if (!_verboseEngine)
        {
            NativeConsole.SuppressEngineOutput();
        }

        var options = ToAgentOptions(parameters);
        var engine = AgentEngineFactory.Create(options);

        // The engine starts with an empty area list; the areas to read are handed to
        // pipeline.Begin only once a capture has been attached.
        var init = engine.Initialize(new OcrEngineOptions(
            options.Language,
            Array.Empty<OcrAreaDefinition>(),
            options.ZoomFactor,
            options.SaveDebugCaptures,
            options.Preprocess,
            options.LocalRadius,
            options.LocalGain,
            options.OcrThreads));

        // No pipeline owns the engine yet, so it is disposed here before the failure is returned.
        if (init.IsFailure)
        {
            engine.Dispose();
            return init;
        }

        // The pipeline receives the engine; if it cannot be built the engine is disposed,
        // otherwise the host keeps no separate reference to it.
        var pipeline = TranslationPipeline.Create(_application, options, engine, PersistentCacheCapacity);
        if (pipeline.IsFailure)
        {
            engine.Dispose();
            return Result.Failure(pipeline.Error);
        }

        _pipeline = pipeline.Value;
        _parameters = parameters;

        // The handler captures this pipeline instance instead of reading _pipeline, so it keeps
        // logging the right pipeline even after the field is cleared on close.
        var logged = _pipeline;
        logged.PassCompleted += (_, pass) =>
        {
            // Passes whose verdict is the enum's default value are not logged.
            if (pass.Filtered.Verdict == default(OcrFilterVerdict))
            {
                return;
            }

            var text = pass.Filtered.Text.ReplaceLineEndings(" ");
            // Long text is cut for the console: a 100-character pass prints its first 70
            // characters followed by "...".
            var shown = text.Length > 70 ? text[..70] + "..." : text;
            Console.WriteLine(
                $"pass           : {pass.Filtered.Verdict} - {pass.Filtered.Blocks.Count} block(s) - {shown} " +
                $"[drawn {logged.Presenter?.Draws ?? 0}, stale {logged.Presenter?.StaleDraws ?? 0}]");
        };

        // The publish delegate reads _server on every call, so it returns false instead of failing
        // when no server is set.
        _flusher = new CacheFlusher(
            _pipeline.Cache,
            (batch, token) => _server is null ? Task.FromResult(false) : _server.PublishCacheFlushAsync(batch, token));
        _flusher.Start();

        _glossaryFlusher = new GlossaryFlusher(
            _pipeline.Glossary,
            parameters.ContentId,
            (batch, token) => _server is null ? Task.FromResult(false) : _server.PublishGlossaryFlushAsync(batch, token));
        _glossaryFlusher.Start();

        // Created only when no reporter exists; CloseSessionAsync disposes it and sets it to null,
        // so a new session normally builds a fresh one.
        _usageReporter ??= new UsageReporter(
            (usage, token) => _server is null ? Task.FromResult(false) : _server.PublishUsageAsync(usage, token));
        _usageReporter.Start();

        // Running is reported only after the pipeline and all three publishers have started.
        _state = TranslationAgentState.Running;

        Console.WriteLine(
            $"session        : contentId={parameters.ContentId} {parameters.SourceLanguage}->{parameters.TargetLanguage} " +
            $"engine={engine.EngineId} minInterval={parameters.MinIntervalMs}ms");
        Console.WriteLine(parameters.CaptureRegion is null
            ? "region         : none saved — the player will be asked to draw one"
            : $"region         : saved {parameters.CaptureRegion.Width:P0} x {parameters.CaptureRegion.Height:P0}");
        Console.WriteLine("ready          : waiting for the game window (BeginCapture)");

        return Result.Success();
    }

    /// <summary>
    /// Preloads the translations of a previous play of this same game.
    /// </summary>
    private Task<Result> WarmUpCacheAsync(CacheBatch batch, CancellationToken cancellationToken)
    {
        // Both fields are read once, so the checks and the preload below act on the same session.
        var pipeline = _pipeline;
        var parameters = _parameters;

        if (pipeline is null || parameters is null)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است.")));
        }

        // A batch recorded for another game's ContentId is rejected and nothing from it enters the
        // cache.
        if (batch.ContentId != parameters.ContentId)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Cache.WrongContent", "Cache ارسال‌شده مال بازی دیگری است.")));
        }

        // Preload returns how many entries it took; the log compares that with the batch size, for
        // example 180 of 200 taken.
        var taken = pipeline.Cache.Preload(
            batch.Entries.Select(entry => CacheFlusher.FromDto(batch, entry)));

        Console.WriteLine($"warm-up        : {taken} of {batch.Entries.Count} taken ({pipeline.Cache.Count}/{pipeline.Cache.Capacity} held)");

        return Task.FromResult<Result>(Result.Success());
    }

    /// <summary>Applies a per-player style note to translations made from now on.</summary>
    private Task<Result> SetStyleBriefAsync(string? brief, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        if (pipeline is null)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Agent.NoSession", "نشستی در حال اجرا نیست.")));
        }

        // Null or blank clears the brief; the log reports the trimmed length or "cleared".
        pipeline.SetStyleBrief(brief);
        Console.WriteLine("style          : " + (string.IsNullOrWhiteSpace(brief) ? "cleared" : $"{brief.Trim().Length} characters"));

        return Task.FromResult<Result>(Result.Success());
    }

    /// <summary>Passes a launcher notice on to the pipeline.</summary>
    private Task<Result> SetNoticeAsync(string? notice, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        if (pipeline is null)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Agent.NoSession", "نشستی در حال اجرا نیست.")));
        }

        pipeline.SetNotice(notice);
        return Task.FromResult<Result>(Result.Success());
    }

    /// <summary>
    /// Preloads the glossary learned in a previous play of this same game.
    /// </summary>
    private Task<Result> WarmUpGlossaryAsync(GlossaryBatch batch, CancellationToken cancellationToken)
    {
        var pipeline = _pipeline;
        var parameters = _parameters;

        if (pipeline is null || parameters is null)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است.")));
        }

        if (batch.ContentId != parameters.ContentId)
        {
            return Task.FromResult<Result>(Result.Failure(new Error("Glossary.WrongContent", "واژه‌نامه‌ی ارسال‌شده مال بازی دیگری است.")));
        }

        // A Kind value that is not a defined member of its enum falls back to the enum's default,
        // so an unknown number from the launcher never reaches the glossary.
        var taken = pipeline.Glossary.Preload(batch.Entries.Select(entry => new GlossaryEntry(
            entry.Term,
            entry.Translation,
            Enum.IsDefined(entry.Kind) ? entry.Kind : default,
            entry.UserEdited,
            entry.Uses,
            entry.UpdatedUtc,
            entry.Reviewed)));

        Console.WriteLine($"glossary       : {taken} of {batch.Entries.Count} entries taken ({pipeline.Glossary.Count} held)");

        return Task.FromResult<Result>(Result.Success());
    }

    /// <summary>
    /// Sends any shareable entries of both kinds - glossary first, then cache - to the launcher and waits.
    /// </summary>
    private async Task FlushCacheAsync()
    {
        // The glossary is flushed before the cache, each in its own try, so a cancelled glossary
        // flush still lets the cache flush run; both use CancellationToken.None so the session's
        // shutdown does not cut them short.
        var glossary = _glossaryFlusher;
        if (glossary is not null)
        {
            try
            {
                var before = glossary.Flushed;
                var complete = await glossary.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                // Logs only when something was sent or the flush came back incomplete: Flushed
                // going from 10 to 14 prints "4 sent".
                if (glossary.Flushed != before || !complete)
                {
                    Console.WriteLine(
                        $"glossary flush : {glossary.Flushed - before} sent{(complete ? string.Empty : " (INCOMPLETE - launcher unreachable)")}");
                }
            }
            catch (OperationCanceledException)
            {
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
            var complete = await flusher.FlushAsync(CancellationToken.None).ConfigureAwait(false);
            if (flusher.Flushed != before || !complete)
            {
                // A shortfall is named for what it means: the next session of this game starts colder.
                Console.WriteLine(
                    $"cache flush    : {flusher.Flushed - before} sent{(complete ? string.Empty : " (INCOMPLETE - launcher unreachable)")}");
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Arms region capture but draws no picker yet. The rectangle is asked for only when a hotkey
    /// is pressed.
    /// </summary>
    private async Task<Result> BeginCaptureAsync(int? gameProcessId, CancellationToken cancellationToken)
    {
        // The process id is stored and _attachedOnce reset before the session check, so even a
        // rejected call forgets the previous game and attach.
        _gameProcessId = gameProcessId;
        _attachedOnce = false;

        if (_pipeline is null || _parameters is null)
        {
            return Result.Failure(new Error("Agent.NoSession", "هنوز Session ی شروع نشده است."));
        }

        // Profiles from the launcher win; otherwise one profile is built from the saved multi-area
        // set or single rectangle.
        _layouts = _parameters.AreaProfiles ?? AreaProfiles.FromSingle(SavedAreas(_parameters));
        // Read after _layouts is replaced, so it is false when the active saved areas cover the
        // whole window.
        var hasSavedRegion = SavedNow is not null;

        _bindings = TranslationHotkeys.Parse(_parameters.Hotkeys);
        // Validate returns the conflicts it finds; any conflict replaces every binding with the
        // defaults, not just the conflicting ones.
        if (_bindings.Validate().Count > 0)
        {
            // A session file edited by hand can leave two functions on one key; the defaults are used instead.
            Console.Error.WriteLine("hotkeys        : the saved key bindings are not valid together; using the defaults");
            _bindings = TranslationHotkeys.Default;
        }

        // Hotkeys are registered on the dispatcher against the hidden owner window; earlier
        // registrations are disposed first, so a second BeginCapture does not leave two sets of
        // hooks.
        await _application.Dispatcher.InvokeAsync(() =>
        {
            var ownerHandle = EnsurePickerOwner();

            _hotkeys?.Dispose();
            _hotkeys = GlobalHotkeys.Register(ownerHandle, _bindings);
            _hotkeys.Pressed += (_, action) => OnHotkey(action);

            ShowHint(hasSavedRegion, _hotkeys);
        });

        // Keys the system would not register are marked UNAVAILABLE in the log; the hint is given
        // the same list.
        var unavailable = _hotkeys?.Unavailable ?? Array.Empty<TranslationHotkeyAction>();

        Console.WriteLine(
            "hotkeys        : " +
            string.Join(" · ", TranslationHotkeys.Actions.Select(a =>
                $"{_bindings[a]} {a}{(unavailable.Contains(a) ? " (UNAVAILABLE)" : string.Empty)}")));
        Console.WriteLine(
            $"prompt         : shown over the game; saved region = {(hasSavedRegion ? "yes" : "no")}");

        return Result.Success();
    }

    private void ShowHint(bool hasSavedRegion, GlobalHotkeys hotkeys)
    {
        // Any earlier hint is closed first; the new one covers the primary screen.
        _hint?.Close();

        _hint = new StartHintOverlayWindow(
            _bindings,
            hasSavedRegion,
            hotkeys.Unavailable,
            new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
        _hint.Show();
    }

    private enum AttachMode { Whole, Saved, Editor }

    /// <summary>
    /// Resolves the game window, attaches capture, chooses the areas to read by mode, then starts
    /// the pipeline, shows a notice and publishes the Capturing state; only one run is active at a
    /// time, and a press during an open selection replaces it.
    /// </summary>
    private async Task AttachFromHotkeyAsync(AttachMode mode)
    {
        // The editor hotkey while the editor is open is not a request for a second editor.
        if (Volatile.Read(ref _attaching) == 1 && mode is AttachMode.Editor &&
            _pipeline?.IsSelecting == true)
        {
            return;
        }

        // A selection already on screen is for a rectangle the player no longer wants: start the new
        // one instead of dropping the press. It cannot open inside the drawing loop, hence the flag.
        if (Volatile.Read(ref _attaching) == 1 && _pipeline?.CancelRegionSelection() == true)
        {
            _supersededRequest = mode;
            return;
        }

        // Exchange sets the flag and returns its old value, so a press arriving while another
        // attach runs is dropped.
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

            // This window is given as the modal owner of both the region picker and the editor, so
            // they belong to the agent process rather than to the game that is about to be captured.
            var ownerHandle = EnsurePickerOwner();

            // Polls for up to a few seconds for the launched game's main window; zero means the
            // player will pick one.
            var gameWindow = await ResolveGameWindowAsync(_gameProcessId);

            // Made borderless before the capture is attached.
            if (parameters.AutoBorderless && gameWindow != 0)
            {
                ApplyBorderless(gameWindow);
            }

            // Without a known game window the player picks one, so the owner is brought to the front.
            if (gameWindow == 0)
            {
                ForegroundWindows.Raise(ownerHandle);
            }

            var attached = await pipeline.AttachAsync(ownerHandle, gameWindow);
            if (attached.IsFailure)
            {
                Console.Error.WriteLine(attached.Error.Message);
                return;
            }

            // Which part of the window to read: the whole window, the saved areas, or a new pick.
            CaptureAreas areas;
            // Saved mode with no saved partial areas falls through to the editor, the same path as
            // the editor hotkey.
            if (mode == AttachMode.Whole)
            {
                areas = CaptureAreas.Whole;
            }
            else if (mode == AttachMode.Saved && SavedNow is { } saved)
            {
                areas = saved;
            }
            else
            {
                // Returns the edited profile set, or null when the selection was cancelled,
                // replaced or had no frame; the three cases are told apart in the log below.
                var chosen = await pipeline.SelectRegionAsync(ownerHandle, _layouts, true);
                if (chosen is null)
                {
                    var cancelled = _supersededRequest;
                    Console.WriteLine(
                        cancelled.HasValue ? "selection     : replaced by a newer hotkey" :
                        pipeline.LastSelectionCancelled ? "selection     : cancelled by the player" :
                        CaptureErrors.NoFrame.Message);
                    return;
                }

                _layouts = chosen;
                areas = chosen.Active.Areas;

                // The new profile set is sent to the launcher, which can keep it for the next
                // session.
                if (_server is not null)
                {
                    await _server.PublishAreaProfilesAsync(_layouts, CancellationToken.None);
                }
            }

            HideHint();

            // Appearance and font are rebuilt from the session parameters each time Begin is
            // called.
            pipeline.Begin(areas, ToAppearance(parameters), ToOverlayFont(parameters));
            _attachedOnce = true;

            var region = areas.Active.Bounding;

            // The first matching case wins: every area disabled, then whole window, then a masked
            // set with include and exclude counts, then a single region.
            ShowModeNotice(
                areas.ReadsNothing ? "همه‌ی ناحیه‌ها غیرفعال‌اند؛ چیزی ترجمه نمی‌شود" :
                areas.IsWholeWindow ? "حالت ترجمه: کل پنجره‌ی بازی" :
                areas.Active.RequiresMask
                    ? $"حالت ترجمه: {areas.Active.Includes.Count} ناحیه‌ی ترجمه، {areas.Active.Excludes.Count} ناحیه‌ی حذفی"
                    : "حالت ترجمه: ناحیه‌ی انتخاب‌شده");

            // The state is changed here and also pushed to the launcher, so it need not wait to
            // poll.
            _state = TranslationAgentState.Capturing;
            if (_server is not null)
            {
                await _server.PublishStateAsync(TranslationAgentState.Capturing, CancellationToken.None);
            }

            Console.WriteLine(
                $"capturing      : {pipeline.CapturedWindowName}" +
                (gameWindow == 0 ? "  (picked by the player)" : "  (the launched game, no picker)"));
            // Region edges are fractions of the window printed with P0, so a width of 0.5 prints
            // as 50%.
            Console.WriteLine(region.IsFull
                ? "region         : whole window"
                : $"region         : {region.Width:P0} x {region.Height:P0} at {region.Left:P0},{region.Top:P0}");
            if (areas.Active.RequiresMask)
            {
                Console.WriteLine($"areas          : {areas.Active.Includes.Count} to read, {areas.Active.Excludes.Count} ignored");
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // Attach failures are common (no WGC on this build, no GPU, window closed) and must not
            // tear the agent down.
            Console.Error.WriteLine($"اتصال Capture شکست خورد: {ex.Message}");
        }
        finally
        {
            // The flag is cleared before the replay is queued, so the replayed call can take it.
            Volatile.Write(ref _attaching, 0);

            // A replaced request is re-entered from the dispatcher once this attach has returned.
            if (_supersededRequest is { } next)
            {
                _supersededRequest = null;
                // The replay is queued on the dispatcher and not awaited, so it starts after this
                // call has fully returned.
                _application.Dispatcher.InvokeAsync(() => AttachFromHotkeyAsync(next));
            }
        }
    }

    /// <summary>
    /// Async handlers are started without awaiting them; each one applies its own guards, such as
    /// RequireTranslating or the busy flags.
    /// </summary>
    private void OnHotkey(TranslationHotkeyAction action)
    {
        Console.WriteLine($"hotkey         : {action} ({_bindings[action]})");

        switch (action)
        {
            case TranslationHotkeyAction.ShowHelp:
                ToggleHelp();
                return;
            case TranslationHotkeyAction.AttachWholeWindow:
                AttachFromHotkeyAsync(AttachMode.Whole);
                return;
            case TranslationHotkeyAction.AttachSavedRegion:
                AttachFromHotkeyAsync(AttachMode.Saved);
                return;
            case TranslationHotkeyAction.AttachRegionEditor:
                AttachFromHotkeyAsync(AttachMode.Editor);
                return;
            case TranslationHotkeyAction.ToggleTranslation:
                ToggleTranslation();
                return;
            case TranslationHotkeyAction.ClearAreas:
                ClearAreasAsync();
                return;
            case TranslationHotkeyAction.CycleTranslator:
                CycleTranslator();
                return;
            case TranslationHotkeyAction.CycleReader:
                CycleOcrAsync();
                return;
            case TranslationHotkeyAction.CycleTextAlignment:
                CycleTextAlignment();
                return;
            case TranslationHotkeyAction.FontBigger:
            case TranslationHotkeyAction.FontSmaller:
                // Bigger maps to +1 and Smaller to -1; the same pattern is used for the background
                // below.
                AdjustFont(action == TranslationHotkeyAction.FontBigger ? 1 : -1);
                return;
            case TranslationHotkeyAction.BackgroundStronger:
            case TranslationHotkeyAction.BackgroundWeaker:
                AdjustBackground(action == TranslationHotkeyAction.BackgroundStronger ? 1 : -1);
                return;
            case TranslationHotkeyAction.CycleAreaSet:
                NextAreaProfileAsync();
                return;
            case TranslationHotkeyAction.SaveAppearance:
                SaveAppearanceAsync();
                return;
        }
    }

    /// <summary>False, with a hint to start translating first, until a capture has been attached.</summary>
    private bool RequireTranslating()
    {
        // Both conditions are needed: a pipeline exists from StartSessionAsync, but _attachedOnce
        // is only set after Begin.
        if (_attachedOnce && _pipeline is not null)
        {
            return true;
        }

        Feedback($"اول ترجمه را شروع کنید: {_bindings[TranslationHotkeyAction.AttachWholeWindow]} یا {_bindings[TranslationHotkeyAction.AttachSavedRegion]}");
        return false;
    }

    private void ToggleTranslation()
    {
        if (!RequireTranslating())
        {
            return;
        }

        var pipeline = _pipeline!;
        // Passing IsPaused flips the state: a paused pipeline gets SetActive(true), a running one
        // SetActive(false).
        pipeline.SetActive(pipeline.IsPaused);

        Feedback(pipeline.IsPaused ? "ترجمه غیرفعال شد" : "ترجمه فعال شد");
        Console.WriteLine($"toggle         : {(pipeline.IsPaused ? "paused" : "resumed")}");
    }

    /// <summary>Steps the text placement.</summary>
    private void CycleTextAlignment()
    {
        if (!RequireTranslating())
        {
            return;
        }

        // A null name means nothing changed, and no notice is shown.
        var name = _pipeline!.CycleTextAlignment();
        if (name is not null)
        {
            Feedback($"چیدمان متن: {name}");
        }
    }

    /// <summary>
    /// Steps the text size one notch up or down.
    /// </summary>
    private void AdjustFont(int direction)
    {
        if (!RequireTranslating())
        {
            return;
        }

        var percent = _pipeline!.AdjustFont(direction);
        if (percent is not null)
        {
            Feedback($"اندازه‌ی فونت: {percent}");
        }
    }

    private void AdjustBackground(int direction)
    {
        if (!RequireTranslating())
        {
            return;
        }

        var percent = _pipeline!.AdjustBackground(direction);
        // Null gives no notice, zero gets its own wording, and any other value is shown with fa-IR
        // digits, for example 60 as a Persian-digit 60%.
        if (percent is 0)
        {
            // A transparent band is still a band; the figure alone reads as no change at all.
            Feedback("پس‌زمینه: شفاف (بدون پس‌زمینه)");
        }
        else if (percent is { } value)
        {
            Feedback($"پس‌زمینه: {value.ToString("N0", CultureInfo.GetCultureInfo("fa-IR"))}٪ پررنگی");
        }
    }

    /// <summary>
    /// Drops the selected areas and reads the whole window again from the next translation.
    /// </summary>
    private async Task ClearAreasAsync()
    {
        // Captured before the active areas are replaced, so the message can tell whether there was
        // anything to clear.
        var hadSavedAreas = SavedNow is not null;

        // The active profile is set to the whole window and published whether or not capture is
        // running.
        _layouts = _layouts.WithActiveAreas(CaptureAreas.Whole);
        if (_server is not null)
        {
            await _server.PublishAreaProfilesAsync(_layouts, CancellationToken.None);
        }

        // Reading restarts on the whole window only if a capture is attached; otherwise only the
        // saved layout changes.
        if (_attachedOnce && _pipeline is { } pipeline && _parameters is { } parameters)
        {
            pipeline.Begin(CaptureAreas.Whole, ToAppearance(parameters), ToOverlayFont(parameters));
            Feedback("همه‌ی ناحیه‌ها حذف شد؛ کل پنجره ترجمه می‌شود");
        }
        else
        {
            Feedback(hadSavedAreas ? "همه‌ی ناحیه‌های ذخیره‌شده حذف شد" : "ناحیه‌ای ذخیره نشده است");
        }

        Console.WriteLine("areas          : cleared by the player");
    }

    /// <summary>
    /// The default arm covers the Google kind and any kind not listed.
    /// </summary>
    private static string ProviderName(TranslationProviderKind kind) => kind switch
    {
        TranslationProviderKind.Gemini => "Gemini",
        TranslationProviderKind.OpenAI => "OpenAI",
        TranslationProviderKind.GapGpt => "GapGPT",
        _ => "گوگل (رایگان)",
    };

    /// <summary>
    /// Names shown for the three reading engines.
    /// </summary>
    private static string ReaderName(TranslationOcrEngine kind) => kind switch
    {
        TranslationOcrEngine.WindowsMedia => "ویندوز (Windows OCR)",
        TranslationOcrEngine.PaddleOnnx => "Rapid",
        _ => "Tesseract",
    };

    /// <summary>
    /// Steps to the next configured translation service. Services without a key stay out of the
    /// rotation; when only the free one is configured the press says so instead of silently doing
    /// nothing.
    /// </summary>
    private void CycleTranslator()
    {
        if (!RequireTranslating() || _parameters is not { } parameters)
        {
            return;
        }

        var pipeline = _pipeline!;

        // The full rotation handed over by the launcher; without it, the configured provider and the free one.
        IReadOnlyList<ProviderChoice> choices = parameters.Providers is { Count: > 0 } providers
            ? providers
            : parameters.Provider is not TranslationProviderKind.Google && !string.IsNullOrWhiteSpace(parameters.ApiKey)
                ? [new ProviderChoice(parameters.Provider, parameters.ApiKey, parameters.ProviderModel, parameters.ProviderBaseUrl), new ProviderChoice(TranslationProviderKind.Google, null, null, null)]
                : [new ProviderChoice(TranslationProviderKind.Google, null, null, null)];
        if (choices.Count < 2)
        {
            Feedback("فقط سرویس گوگل (رایگان) تنظیم شده؛ کلید Gemini یا OpenAI را در تنظیمات فارسی‌ساز وارد کنید");
            return;
        }

        // FindIndex gives -1 when the current provider is not in the list, so (−1 + 1) % n selects
        // the first choice; with three choices and index 2, (2 + 1) % 3 wraps to 0.
        var position = choices.ToList().FindIndex(c => c.Kind == pipeline.CurrentProvider);
        var chosen = choices[(position + 1) % choices.Count];

        // A failed switch is reported with its error message; the current provider is not changed
        // by this method.
        var switched = pipeline.SwitchProvider(chosen.Kind, chosen.ApiKey, chosen.Model, chosen.BaseUrl);
        Feedback(switched.IsSuccess ? $"سرویس ترجمه: {ProviderName(chosen.Kind)}" : $"تغییر سرویس ترجمه ممکن نشد: {switched.Error.Message}");
        Console.WriteLine($"translator     : {(switched.IsSuccess ? ProviderName(chosen.Kind) : "switch failed")}");
    }

    /// <summary>Switches to the next saved area set and reads it from the next translation.</summary>
    private async Task NextAreaProfileAsync()
    {
        // With fewer than two area sets there is nothing to cycle to, and the player is told how
        // to make another.
        if (_layouts.Items.Count < 2)
        {
            Feedback("فقط یک مجموعه‌ی ناحیه دارید؛ در ویرایشگر ناحیه «مجموعه‌ی جدید» بسازید");
            return;
        }

        _layouts = _layouts.Next();
        if (_server is not null)
        {
            await _server.PublishAreaProfilesAsync(_layouts, CancellationToken.None);
        }

        // One-based for display: ActiveIndex 1 of 3 sets reads as 2 of 3.
        var position = $"{_layouts.ActiveIndex + 1} از {_layouts.Items.Count}";

        // As in ClearAreasAsync, reading switches at once only while a capture is attached.
        if (_attachedOnce && _pipeline is { } pipeline && _parameters is { } parameters)
        {
            pipeline.Begin(_layouts.Active.Areas, ToAppearance(parameters), ToOverlayFont(parameters));
            Feedback(_layouts.Active.Areas.ReadsNothing
                ? $"مجموعه‌ی «{_layouts.Active.Name}» ({position}): همه‌ی ناحیه‌هایش غیرفعال است"
                : $"مجموعه‌ی ناحیه: {_layouts.Active.Name} ({position})");
        }
        else
        {
            Feedback($"مجموعه‌ی ناحیه: {_layouts.Active.Name} ({position}) — با کلید ترجمه‌ی ناحیه‌ها شروع کنید");
        }

        Console.WriteLine($"areas          : layout \"{_layouts.Active.Name}\" ({position})");
    }

    /// <summary>Sends the current font and background to the launcher to be kept in the settings.</summary>
    private async Task SaveAppearanceAsync()
    {
        if (!RequireTranslating())
        {
            return;
        }

        // Nothing is saved and no notice is shown when there is no current look or no launcher
        // connection.
        var look = _pipeline!.CurrentLook;
        if (look is null || _server is null)
        {
            return;
        }

        await _server.PublishAppearanceAsync(look, CancellationToken.None);
        Feedback("فونت و پس‌زمینه‌ی فعلی در تنظیمات ذخیره شد");
    }

    /// <summary>
    /// Every hotkey response goes through here: the notice line and, if the session enables it, the
    /// system asterisk sound.
    /// </summary>
    private void Feedback(string text)
    {
        ShowModeNotice(text);

        if (_parameters?.HotkeySound == true)
        {
            SystemSounds.Asterisk.Play();
        }
    }

    /// <summary>
    /// Steps to the next reading engine that loads. Presses during a load are dropped, so two loads
    /// can never race for the same engine files.
    /// </summary>
    private async Task CycleOcrAsync()
    {
        if (!RequireTranslating() || Interlocked.Exchange(ref _switchingReader, 1) == 1)
        {
            return;
        }

        try
        {
            var pipeline = _pipeline!;
            // Fixed rotation order for the reader hotkey.
            var order = new[] { TranslationOcrEngine.WindowsMedia, TranslationOcrEngine.Tesseract, TranslationOcrEngine.PaddleOnnx };

            // IndexOf gives -1 for an engine outside the list; Math.Max turns that into 0, so
            // order[1] is tried first and all three engines can be tried.
            var start = Array.IndexOf(order, pipeline.CurrentOcrEngine);
            for (var step = 1; step <= order.Length; step++)
            {
                // Starting from Tesseract (index 1), the candidates are PaddleOnnx, then
                // WindowsMedia, then Tesseract itself, which ends the loop.
                var candidate = order[(Math.Max(start, 0) + step) % order.Length];
                if (candidate == pipeline.CurrentOcrEngine)
                {
                    break;
                }

                Feedback($"در حال بارگذاری موتور {ReaderName(candidate)}…");
                var switched = await pipeline.SwitchOcrEngineAsync(candidate);
                if (switched.IsSuccess)
                {
                    Feedback($"موتور خواندن متن: {ReaderName(candidate)}");
                    Console.WriteLine($"reader         : {ReaderName(candidate)}");
                    return;
                }

                // An engine whose files are missing must not eat the only press there is.
                Console.WriteLine($"reader         : {ReaderName(candidate)} unavailable - {switched.Error.Message}");
            }

            // Reached only when every other engine failed to load.
            Feedback("موتور دیگری برای تغییر در دسترس نیست");
        }
        finally
        {
            Volatile.Write(ref _switchingReader, 0);
        }
    }

    /// <summary>
    /// Opens or closes the hotkey list over the game without changing any state; it closes by
    /// itself after a while.
    /// </summary>
    private void ToggleHelp()
    {
        if (_help is not null)
        {
            HideHelp();
            return;
        }

        // The help overlay goes on the monitor of the captured window when its placement can be
        // found, otherwise on the primary screen.
        var handle = _pipeline?.CapturedWindowHandle;
        var placement = handle is not null and not 0
            ? GameWindowGeometry.TryGetPlacement(handle.Value)
            : null;

        var monitor = placement?.Monitor ?? new ScreenRectDiu(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

        _help = new HelpOverlayWindow(
            _bindings,
            _hotkeys?.Unavailable ?? Array.Empty<TranslationHotkeyAction>(),
            new Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
        _help.Show();

        // The timer is created once; removing the handler before adding it keeps exactly one
        // subscription, and Stop then Start restarts the 25-second period.
        _helpTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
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
    /// The game's main window, polled briefly: a game that relaunches itself or still paints its
    /// first frame behind a splash gives no window on the first look. Zero means none arrived.
    /// </summary>
    private static async Task<nint> ResolveGameWindowAsync(int? gameProcessId)
    {
        // With no process id there is nothing to look for, and zero is returned at once.
        if (gameProcessId is not { } pid)
        {
            return nint.Zero;
        }

        // Six lookups with 400 ms between them, so the wait for a window that never appears is
        // about 2.4 seconds.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var window = GameWindowLocator.FindMainWindow(pid);
            if (window != nint.Zero)
            {
                return window;
            }

            await Task.Delay(400);
        }

        return nint.Zero;
    }

    /// <summary>
    /// Areas saved in the session. Null means the whole window.
    /// </summary>
    private static CaptureAreas? SavedAreas(SessionParameters parameters)
    {
        // The multi-area profile from the editor wins; the single rectangle is the fallback.
        return parameters.CaptureAreas ?? (parameters.CaptureRegion is { } region
            ? CaptureAreas.FromSingle(region)
            : null);
    }

    /// <summary>
    /// Converts the window into a frameless one, and puts it back when the session ends. Capture
    /// works on a bordered window too (the rectangle just includes the frame).
    /// </summary>
    private void ApplyBorderless(nint window)
    {
        // Borderless is applied at most once while saved state exists; RestoreBorderless clears
        // that state.
        if (_borderless is not null)
        {
            return;
        }

        var outcome = GameWindowBorderless.TryApply(window, out var state);
        Console.WriteLine($"borderless     : {outcome}");

        // Only Applied keeps state and starts the watch; the two listed refusals also show a
        // notice, and any other outcome is only logged.
        switch (outcome)
        {
            case BorderlessOutcome.Applied:
                _borderless = state;
                _borderlessReassertions = 0;
                StartBorderlessWatch(window);
                break;
            case BorderlessOutcome.AlreadyBorderless:
                ShowModeNotice("پنجره‌ی بازی از قبل بدون حاشیه است");
                break;
            case BorderlessOutcome.AccessDenied:
                ShowModeNotice("بازی با دسترسی بالاتر اجرا شده؛ تبدیل به بدون‌حاشیه ممکن نشد");
                break;
        }
    }

    /// <summary>
    /// Renews the removal a few times per session: a game that restores its frame would otherwise
    /// capture a bordered window again without saying anything. Bounded, because a game that fights
    /// back must not be chased forever.
    /// </summary>
    private void StartBorderlessWatch(nint window)
    {
        _borderlessWatch?.Stop();

        _borderlessWatch = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3),
        };

        _borderlessWatch.Tick += (_, _) =>
        {
            // A tick does nothing while the window keeps its borderless look or after the state
            // has been restored.
            if (_borderless is null || !GameWindowBorderless.ChromeReturned(window))
            {
                return;
            }

            // After three re-applies the watch stops, so a game that keeps restoring its frame
            // gets at most three extra conversions.
            if (_borderlessReassertions >= 3)
            {
                _borderlessWatch?.Stop();
                Console.WriteLine("borderless     : the game keeps restoring its frame; leaving it");
                return;
            }

            _borderlessReassertions++;
            // The outcome is not checked; the next tick sees whether the frame came back again.
            GameWindowBorderless.TryApply(window, out _);
        };

        _borderlessWatch.Start();
    }

    private void RestoreBorderless()
    {
        _borderlessWatch?.Stop();
        _borderlessWatch = null;

        // State is cleared before Restore is called, so a failed restore is not attempted again.
        if (_borderless is not { } state)
        {
            return;
        }

        _borderless = null;
        if (GameWindowBorderless.Restore(state))
        {
            Console.WriteLine("borderless     : window restored");
        }
    }

    private void HideHint()
    {
        _hint?.Close();
        _hint = null;
    }

    /// <summary>
    /// Replaces the notice line. Latest wins, so a burst of presses ends on one readable message
    /// instead of several stacked ones.
    /// </summary>
    private void ShowModeNotice(string text)
    {
        // The notice window is created on demand over the primary screen and reused until the
        // timer closes it.
        _notice ??= new OverlayWindow(true);
        _notice.SetArea(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        _notice.SetStatus(text);
        _notice.Show();

        // Stop then Start restarts the countdown, so the notice stays up four seconds after the
        // latest message.
        _noticeTimer ??= CreateNoticeTimer();
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateNoticeTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticeSeconds) };
        // The tick closes and forgets the notice window, so the next notice creates a new one; the
        // timer itself is kept for reuse.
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

    private nint EnsurePickerOwner()
    {
        if (_pickerOwner is null)
        {
            _pickerOwner = new Window
            {
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                Width = 1,
                Height = 1,
                Left = 0,
                Top = 0,
                Opacity = 0,
                // Borderless games are often topmost, so the ownership of the dialogs alone cannot
                // show them above it. The owner stays on top, which is why it must remain 1x1 and
                // transparent.
                Topmost = true,
                Title = "مترجم همراه",
            };

            _pickerOwner.Show();
        }

        // The same hidden window is reused for the session; EnsureHandle gives its native handle,
        // which is used as the owner for hotkeys, the picker and the editor.
        return new WindowInteropHelper(_pickerOwner).EnsureHandle();
    }

    /// <summary>
    /// Positional arguments: the literals are fixed for every agent session and only the session
    /// fields vary; one flag is false only when the reader is PaddleOnnx.
    /// </summary>
    private static AgentOptions ToAgentOptions(SessionParameters parameters)
    {
        return new AgentOptions(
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
            PreprocessMode.Off,
            parameters.OcrEngine,
            24,
            3,
            parameters.OcrThreads,
            parameters.OcrEngine != TranslationOcrEngine.PaddleOnnx,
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
    }

    /// <summary>
    /// When the session names no family, the named default family is used.
    /// </summary>
    private static TranslationOverlayFont ToOverlayFont(SessionParameters parameters)
    {
        return new TranslationOverlayFont(
            parameters.OverlayFontPath,
            parameters.OverlayFontFamily ?? "Vazirmatn",
            parameters.OverlayBold);
    }

    /// <summary>
    /// Starts from the default settings and overrides only the overlay and reading fields the
    /// session carries.
    /// </summary>
    private static TranslationSettings ToAppearance(SessionParameters parameters)
    {
        return TranslationSettings.Default with
        {
            FontSizePx = parameters.OverlayFontSizePx,
            TextColorArgb = parameters.OverlayTextColorArgb,
            BackgroundColorArgb = parameters.OverlayBackgroundArgb,
            MinIntervalMs = parameters.MinIntervalMs,
            OcrEngine = parameters.OcrEngine,
            AutoTextStyle = parameters.AutoTextStyle,
            TextAlignment = (TranslationTextAlignment)parameters.TextAlignment,
            FontScale = parameters.OverlayFontScale,
        };
    }

    /// <summary>
    /// Unpacks a packed ARGB value: 0x80FF0000 gives alpha 128, red 255, green 0, blue 0.
    /// </summary>
    private static Color FromArgb(uint argb)
    {
        return Color.FromArgb(
            (byte)(argb >> 24 & 0xFF),
            (byte)(argb >> 16 & 0xFF),
            (byte)(argb >> 8 & 0xFF),
            (byte)(argb & 0xFF));
    }

    /// <summary>
    /// Stop reports Stopping, flushes, closes the session, then reports Idle; CloseSessionAsync
    /// flushes once more before disposing the flushers.
    /// </summary>
    private async Task StopSessionAsync(CancellationToken cancellationToken)
    {
        _state = TranslationAgentState.Stopping;

        // Everything finished since the last periodic flush must survive the shutdown that follows.
        await FlushCacheAsync().ConfigureAwait(false);

        await CloseSessionAsync().ConfigureAwait(false);

        _state = TranslationAgentState.Idle;
    }

    private async Task CloseSessionAsync()
    {
        try
        {
            // Overlays, borderless state and hotkeys belong to the dispatcher thread, so they are
            // released there.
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
            // The dispatcher is already gone (the shell itself is shutting down), so there is nothing to close.
        }

        // Cleared so appearance and switching hotkeys are refused until a new attach.
        _attachedOnce = false;

        // Whatever the flushers still hold is sent before the pipeline is gone.
        await FlushCacheAsync().ConfigureAwait(false);

        // Flushers and the usage reporter are disposed before the pipeline whose cache and
        // glossary they read.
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

        // The fields are cleared before stopping, so callbacks arriving during the stop see no
        // session.
        var pipeline = _pipeline;
        _pipeline = null;
        _parameters = null;

        if (pipeline is not null)
        {
            await pipeline.StopAsync().ConfigureAwait(false);

            // Cache statistics are printed only when the pipeline has a translator.
            if (pipeline.Translator is not null)
            {
                Console.WriteLine(
                    $"cache          : {pipeline.Cache.Hits} hits, {pipeline.Cache.Misses} misses, " +
                    $"{pipeline.Cache.Count} entries held, {pipeline.Cache.Preloaded} preloaded, " +
                    $"{pipeline.Cache.DirtyCount} unsent");
            }

            pipeline.Dispose();
        }

        // The hidden owner window is closed last, after the pipeline that used it as dialog owner
        // has been disposed.
        try
        {
            await _application.Dispatcher.InvokeAsync(() =>
            {
                _pickerOwner?.Close();
                _pickerOwner = null;
            });
        }
        catch (OperationCanceledException)
        {
            // The dispatcher is already gone (the shell itself is shutting down), so there is nothing to close.
        }
    }

    /// <summary>
    /// Several disconnect events cancel the token only once.
    /// </summary>
    private void RequestShutdown()
    {
        if (!_shutdown.IsCancellationRequested)
        {
            _shutdown.Cancel();
        }
    }

    /// <summary>
    /// Closes the session first, then disposes the token source that RunAsync's wait used.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseSessionAsync().ConfigureAwait(false);

        _shutdown.Dispose();
    }
}
