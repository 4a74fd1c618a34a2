/*
 * Runs the translation agent as a separate process and controls it over an IPC pipe. StartAsync
 * launches the executable with "--serve", connects a TranslationIpcClient and starts a session,
 * and StopAsync asks the session to end, then waits or kills. The agent's pipe events are
 * re-raised as this class's events, and process exit is turned into a single Stopped event per
 * start. StartAsync and StopAsync are serialized by one gate. The other calls skip it and only
 * need a connected client; until StartAsync has connected one, they return NotRunning.
 */
namespace GalteNo.Installation.Translation;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;

using Microsoft.Extensions.Logging;

using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationIpc;

// Runs the translation agent as a separate console process and talks to it over a pipe.
internal sealed class TranslationAgentController : ITranslationAgentController
{
    /// <summary>
    /// Used by WaitForExitAsync: a stopped session gets this long to exit on its own before the
    /// process tree is killed.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger<TranslationAgentController> _logger;
    /// <summary>
    /// Held only by StartAsync and StopAsync, so a start and a stop never interleave. DisposeAsync
    /// and the pass-through calls do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Set by StartProcess and kept after the process exits; only DisposeAsync clears it. This is
    /// why StopAsync still proceeds on an already exited agent.
    /// </summary>
    private Process? _process;
    private TranslationIpcClient? _client;
    /// <summary>
    /// Set by StopAsync and reset by StartAsync; while set, a pipe disconnect is expected and is
    /// not logged.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// An int so Interlocked.Exchange can use it: 0 means Stopped has not yet been raised for the
    /// current start.
    /// </summary>
    private int _stoppedRaised;

    public TranslationAgentController(ILogger<TranslationAgentController> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Written only through SetState, which can also run from pipe and process-exit callbacks on
    /// other threads.
    /// </summary>
    public TranslationAgentState State { get; private set; } = TranslationAgentState.Stopped;

    /// <summary>
    /// ForceStopAsync first disposes the client and kills a live process. The gate is disposed
    /// last, so a later StartAsync or StopAsync would fail in WaitAsync with
    /// ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ForceStopAsync().ConfigureAwait(false);

        if (_process is not null)
        {
            _process.Exited -= OnProcessExited;
            _process.Dispose();
            _process = null;
        }

        _gate.Dispose();
    }

    public bool IsRunning
    {
        get
        {
            // Reads the field once, so the null check and HasExited see the same object even if
            // DisposeAsync clears the field meanwhile.
            var process = _process;
            return process is not null && !process.HasExited;
        }
    }

    public event EventHandler<TranslationAgentState>? StateChanged;
    public event EventHandler<CaptureAreas>? RegionSelected;
    public event EventHandler<AreaProfiles>? AreaProfilesSelected;
    public event EventHandler<AppearanceSnapshot>? AppearanceSaved;
    public event EventHandler<CacheBatch>? CacheFlushed;
    public event EventHandler<GlossaryBatch>? GlossaryFlushed;
    public event EventHandler<IReadOnlyList<ProviderUsageDto>>? UsageReported;
    public event EventHandler<TranslationAgentStoppedEventArgs>? Stopped;

    public async Task<Result> StartAsync(
        int contentId,
        TranslationSettings settings,
        CaptureAreas? captureAreas = null,
        TranslationOverlayFont? overlayFont = null,
        AreaProfiles? areaProfiles = null,
        string? styleBrief = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Cancellation while waiting for the gate throws instead of returning a Result. The gate
        // is then not held, so the finally block is not reached.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a live process blocks a start; a process that exited in an earlier run does
            // not.
            if (IsRunning)
            {
                return Result.Failure(TranslationAgentErrors.AlreadyRunning);
            }

            if (!TranslationAgentPaths.IsInstalled)
            {
                _logger.LogError(
                    "Translation agent not found at {Path}",
                    TranslationAgentPaths.ExecutablePath);
                return Result.Failure(TranslationAgentErrors.NotInstalled);
            }

            // Resets the per-start flags so this run can raise Stopped again and disconnects count
            // as unexpected until StopAsync.
            _stopRequested = false;
            Volatile.Write(ref _stoppedRaised, 0);
            SetState(TranslationAgentState.Starting);

            // A launch failure reports Stopped rather than Error, because no process exists to
            // clean up.
            var processStarted = StartProcess();
            if (processStarted.IsFailure)
            {
                SetState(TranslationAgentState.Stopped);
                return processStarted;
            }

            var connected = await ConnectAsync(cancellationToken).ConfigureAwait(false);
            if (connected.IsFailure)
            {
                // The process is already running here, so it is killed. That kill can also lead
                // OnProcessExited to raise Stopped.
                await ForceStopAsync().ConfigureAwait(false);
                SetState(TranslationAgentState.Error);
                return connected;
            }

            // ConnectAsync assigns _client whenever it succeeds, so the null-forgiving operator
            // holds here.
            var session = await _client!.StartSessionAsync(
                    ToSessionParameters(contentId, settings, captureAreas, overlayFont, areaProfiles, styleBrief),
                    cancellationToken)
                .ConfigureAwait(false);

            if (session.IsFailure)
            {
                // A rejected session leaves a live agent and pipe; both are torn down before
                // reporting Error.
                await ForceStopAsync().ConfigureAwait(false);
                SetState(TranslationAgentState.Error);
                return session;
            }

            // Success only means the session was accepted; later states come from the agent
            // through the client's StateChanged.
            return Result.Success();
        }
        finally
        {
            _gate.Release();
        }
    }

    private Result StartProcess()
    {
        try
        {
            // Output is captured only when this variable is exactly "1"; any other value or an
            // unset variable leaves both streams unredirected.
            var logging = Environment.GetEnvironmentVariable("LORVEDEX_AGENT_LOG") == "1";
            _process = Process.Start(new ProcessStartInfo(
                TranslationAgentPaths.ExecutablePath,
                "--serve")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = logging,
                RedirectStandardError = logging,
                StandardOutputEncoding = logging ? Encoding.UTF8 : null,
                StandardErrorEncoding = logging ? Encoding.UTF8 : null,
                WorkingDirectory = Path.GetDirectoryName(TranslationAgentPaths.ExecutablePath),
            });

            // A null start is reported the same way as the launch exceptions below.
            if (_process is null)
            {
                return Result.Failure(TranslationAgentErrors.StartFailed);
            }

            // Without EnableRaisingEvents the Exited handler never runs, and no Stopped event
            // would be raised.
            _process.EnableRaisingEvents = true;
            _process.Exited += OnProcessExited;
            if (logging)
            {
                // Each non-empty stdout line is logged at Information; stderr lines go out at
                // Warning. Both carry an "[agent]" prefix.
                _process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data is { Length: > 0 })
                    {
                        _logger.LogInformation("[agent] {Line}", e.Data);
                    }
                };

                _process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data is { Length: > 0 })
                    {
                        _logger.LogWarning("[agent] {Line}", e.Data);
                    }
                };

                // Asynchronous reading must be started for the DataReceived handlers to fire. It
                // is valid only on redirected streams, hence inside the check.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            _logger.LogInformation("Translation agent started, pid {Pid}", _process.Id);
            return Result.Success();
        }
        catch (Win32Exception ex)
        {
            _logger.LogError(ex, "Could not start the translation agent");
            return Result.Failure(TranslationAgentErrors.StartFailed);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Could not start the translation agent");
            return Result.Failure(TranslationAgentErrors.StartFailed);
        }
    }

    /// <summary>
    /// All client handlers are attached before ConnectAsync, so they are in place as soon as the
    /// pipe opens.
    /// </summary>
    private async Task<Result> ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(TranslationAgentState.Initializing);

        var client = new TranslationIpcClient();

        // States reported by the agent go through the same SetState and can overwrite the states
        // this host set itself.
        client.StateChanged += (_, state) => SetState(state);
        client.Disconnected += (_, _) => OnDisconnected();
        client.RegionSelected += (_, region) => RegionSelected?.Invoke(this, region);
        client.AreaProfilesSelected += (_, profiles) => AreaProfilesSelected?.Invoke(this, profiles);
        client.AppearanceSaved += (_, appearance) => AppearanceSaved?.Invoke(this, appearance);
        client.CacheFlushed += (_, batch) => CacheFlushed?.Invoke(this, batch);
        client.GlossaryFlushed += (_, batch) => GlossaryFlushed?.Invoke(this, batch);
        client.UsageReported += (_, usage) => UsageReported?.Invoke(this, usage);

        // Waits up to ReadyTimeout. On failure the client's own error code is only logged, and
        // callers always receive DidNotBecomeReady.
        var connected = await client.ConnectAsync(TranslationIpcNames.ReadyTimeout, cancellationToken).ConfigureAwait(false);
        if (connected.IsFailure)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            _logger.LogWarning(
                "Translation agent did not become connectable: {Code}",
                connected.Error.Code);
            return Result.Failure(TranslationAgentErrors.DidNotBecomeReady);
        }

        // Assigned only after a successful connect, so the pass-through methods keep returning
        // NotRunning until then.
        _client = client;
        return Result.Success();
    }

    public async Task<Result> StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // NotRunning only when no process was ever started or it was disposed; an exited
            // process still goes through the stop sequence.
            if (_process is null)
            {
                return Result.Failure(TranslationAgentErrors.NotRunning);
            }

            _stopRequested = true;
            SetState(TranslationAgentState.Stopping);

            if (_client is not null)
            {
                // The result of the stop request is ignored. The wait below decides the outcome,
                // and the method returns Success even when it ends in a kill.
                await _client.StopSessionAsync(cancellationToken).ConfigureAwait(false);
            }

            await WaitForExitAsync().ConfigureAwait(false);
            return Result.Success();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Result<TranslationAgentState>> GetStateAsync(CancellationToken cancellationToken = default)
    {
        // Asks the agent over the pipe instead of returning the local State property.
        return _client is null
            ? Result.Failure<TranslationAgentState>(TranslationAgentErrors.NotRunning)
            : await _client.GetStateAsync(cancellationToken).ConfigureAwait(false);
    }

    // Gives the agent a bounded time to exit on its own before it is killed.
    private async Task WaitForExitAsync()
    {
        // A process that has already exited completes the wait below at once.
        if (_process is null)
        {
            return;
        }

        try
        {
            // When the token fires after StopTimeout, WaitForExitAsync throws
            // OperationCanceledException, which leads to the kill.
            using var timeout = new CancellationTokenSource(StopTimeout);
            await _process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Translation agent ignored the stop request; terminating it");
            await ForceStopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The client is disposed before the kill so the pipe is closed from this side first. State is
    /// not changed here; the Exited handler does that.
    /// </summary>
    private async Task ForceStopAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync().ConfigureAwait(false);
            _client = null;
        }

        try
        {
            var process = _process;
            if (process is not null && !process.HasExited)
            {
                // Kills child processes as well. If the agent exits between the HasExited check
                // and Kill, the InvalidOperationException below catches it.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // The process exited in the meantime.
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "Could not terminate the translation agent");
        }
    }

    public async Task<Result> SetNoticeAsync(string? notice, CancellationToken cancellationToken = default)
    {
        return _client is null
            ? Result.Failure(TranslationAgentErrors.NotRunning)
            : await _client.SetNoticeAsync(notice, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> SetStyleBriefAsync(string? brief, CancellationToken cancellationToken = default)
    {
        return _client is null
            ? Result.Failure(TranslationAgentErrors.NotRunning)
            : await _client.SetStyleBriefAsync(brief, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> WarmUpGlossaryAsync(GlossaryBatch batch, CancellationToken cancellationToken = default)
    {
        return _client is null
            ? Result.Failure(TranslationAgentErrors.NotRunning)
            : await _client.WarmUpGlossaryAsync(batch, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> WarmUpCacheAsync(CacheBatch batch, CancellationToken cancellationToken = default)
    {
        // Unlike the other warm-up call, a null batch throws here instead of being passed to the
        // client.
        ArgumentNullException.ThrowIfNull(batch);

        return _client is null
            ? Result.Failure(TranslationAgentErrors.NotRunning)
            : await _client.WarmUpCacheAsync(batch, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> BeginCaptureAsync(int? gameProcessId = null, CancellationToken cancellationToken = default)
    {
        if (_client is null)
        {
            return Result.Failure(TranslationAgentErrors.NotRunning);
        }

        return await _client.BeginCaptureAsync(gameProcessId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Repeated values are dropped, so StateChanged fires only on real changes. If StopAsync set
    /// Stopping and the agent then reports Stopping, only one event is raised.
    /// </summary>
    private void SetState(TranslationAgentState state)
    {
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, state);
    }

    // A stop this host requested is reported through the Exited path.
    private void OnDisconnected()
    {
        // Exit after a requested stop is reported only through OnProcessExited, so the disconnect
        // stays silent.
        if (_stopRequested)
        {
            return;
        }

        var process = _process;
        if (process is not null && !process.HasExited)
        {
            _logger.LogWarning("Translation agent pipe closed while the process is still alive");
        }
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Raise Stopped only once per session.
        if (Interlocked.Exchange(ref _stoppedRaised, 1) != 0)
        {
            return;
        }

        var exitCode = SafeExitCode();
        var reason = Classify(exitCode);
        _logger.LogInformation(
            "Translation agent exited with code {ExitCode} ({Reason})",
            exitCode,
            reason);

        // Only a Normal reason ends in Stopped. For example, exit code -1 classifies as Crashed,
        // so State becomes Error and Stopped carries Crashed and -1.
        SetState(reason is TranslationAgentStopReason.Normal
            ? TranslationAgentState.Stopped
            : TranslationAgentState.Error);

        Stopped?.Invoke(this, new TranslationAgentStoppedEventArgs(reason, exitCode));
    }

    /// <summary>
    /// ExitCode throws InvalidOperationException when no exit code is available; that case and a
    /// null process both give -1.
    /// </summary>
    private int SafeExitCode()
    {
        try
        {
            // -1 stands for an unknown exit code and classifies as Crashed.
            return _process?.ExitCode ?? -1;
        }
        catch (InvalidOperationException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Casting an int to an enum never fails, so every code that matches no listed member reaches
    /// the default arm.
    /// </summary>
    private static TranslationAgentStopReason Classify(int exitCode)
    {
        // Any code without a named AgentExitCode value falls through to Crashed.
        return (AgentExitCode)exitCode switch
        {
            AgentExitCode.Success => TranslationAgentStopReason.Normal,
            AgentExitCode.AlreadyRunning => TranslationAgentStopReason.AlreadyRunning,
            AgentExitCode.CpuNotSupported => TranslationAgentStopReason.CpuNotSupported,
            AgentExitCode.MissingDependency => TranslationAgentStopReason.MissingDependency,
            AgentExitCode.EngineInitializationFailed => TranslationAgentStopReason.EngineInitializationFailed,
            _ => TranslationAgentStopReason.Crashed,
        };
    }

    private static SessionParameters ToSessionParameters(
        int contentId,
        TranslationSettings settings,
        CaptureAreas? captureAreas,
        TranslationOverlayFont? overlayFont,
        AreaProfiles? areaProfiles,
        string? styleBrief)
    {
        // The language codes are fixed. The API key is left out for the GoogleFree provider. With
        // no overlay font, the family falls back to a fixed name and boldness comes from the
        // settings' font weight. CaptureRegion is the bounding box of the capture areas.
        return new SessionParameters(
            ContentId: contentId,
            SourceLanguage: "eng",
            TargetLanguage: "fas",
            MinIntervalMs: settings.MinIntervalMs,
            OverlayFontSizePx: settings.FontSizePx,
            OverlayTextColorArgb: settings.TextColorArgb,
            OverlayBackgroundArgb: settings.BackgroundColorArgb,
            OverlayFontPath: overlayFont?.FilePath,
            MinConfidence: settings.MinConfidence,
            KeepConfidence: settings.KeepConfidence,
            WordMinConfidence: settings.WordMinConfidence,
            MinWordCoverage: settings.MinWordCoverage,
            SameTextSimilarity: settings.SameTextSimilarity,
            OcrEngine: settings.OcrEngine,
            CaptureRegion: captureAreas?.Bounding,
            OcrThreads: settings.OcrThreads,
            AutoTextStyle: settings.AutoTextStyle,
            TextAlignment: (int)settings.TextAlignment,
            OverlayFontFamily: overlayFont?.FamilyName ?? "Vazirmatn",
            OverlayBold: overlayFont?.Bold ?? settings.FontWeight == TranslationFontWeight.Bold,
            Provider: settings.Provider,
            ApiKey: settings.Provider == TranslationProviderKind.GoogleFree ? null : settings.ApiKey,
            ProviderModel: settings.ProviderModel,
            ProviderBaseUrl: settings.ProviderBaseUrl,
            AutoBorderless: settings.AutoBorderless,
            CaptureAreas: captureAreas,
            Hotkeys: settings.Hotkeys,
            Providers: settings.ProviderChoices(),
            AreaProfiles: areaProfiles,
            OverlayFontScale: settings.FontScale,
            HotkeySound: settings.HotkeySound,
            StyleBrief: styleBrief,
            OverlayAutoTextColor: settings.AutoTextColor,
            OverlayAutoBackground: settings.AutoBackgroundColor);
    }
}
