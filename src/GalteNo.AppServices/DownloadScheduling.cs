using GalteNo.Domain.Settings;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using GalteNo.Api;
namespace GalteNo.AppServices;

/// <summary>Download → Extract → Install state of one item.</summary>
public sealed record StageStrip(StageState Download, StageState Extract, StageState Install);

/// <summary>
/// Pure parts of the schedule + bandwidth control, split out so they are testable without a
/// clock or a queue.
/// </summary>
public static class DownloadAutomationLogic
{
    /// <summary>
    /// 1440; the modulus FormatTime uses to bring any minute count back into a single day.
    /// </summary>
    private const int MinutesPerDay = 24 * 60;

    /// <summary>
    /// Whether <paramref name="nowMinutes"/> falls inside the window, which may wrap midnight
    /// (Start&gt;End). Start==End means "always inside", not "never" — an all-day window is the
    /// obvious intended reading of an unchanged default.
    /// </summary>
    public static bool IsInsideWindow(int startMinutes, int endMinutes, int nowMinutes)
    {
        // Checked first, so an equal start and end reads as an all-day window and never as an
        // empty one.
        if (startMinutes == endMinutes)
        {
            return true;
        }

        // Not wrapped: plain [start, end). Wrapped (start>end): the late-night half plus the
        // early-morning half.
        return startMinutes < endMinutes
            ? nowMinutes >= startMinutes && nowMinutes < endMinutes
            : nowMinutes >= startMinutes || nowMinutes < endMinutes;
    }

    /// <summary>Parses "HH:mm" into minutes since midnight. <c>false</c> on garbage rather than a guess.</summary>
    public static bool TryParseTime(string text, out int minutes)
    {
        // Cleared before any early return, so a failed parse never leaves a partial value in the
        // out parameter.
        minutes = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Normalise Arabic-script digits and separators before parsing.
        var normalized = new string(text.Trim().Select(c => c switch
        {
            >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
            >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
            '\u066B' or '\u060C' => ':',
            _ => c,
        }).ToArray());

        // "12:30:00" splits into three parts and is rejected; only exactly one separator is
        // accepted.
        var parts = normalized.Split(':');
        // NumberStyles.None rejects signs, spaces and thousands separators, so "+9" or " 9" fail
        // rather than parse. "07:05" becomes 425.
        if (parts.Length != 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var mins)
            || hours is < 0 or > 23 || mins is < 0 or > 59)
        {
            return false;
        }

        minutes = hours * 60 + mins;
        return true;
    }

    /// <summary>Minutes since midnight, wrapped into <c>[0, 1440)</c> (<c>-30 % 1440</c> is <c>-30</c>, not a time).</summary>
    public static string FormatTime(int minutes)
    {
        // Adding a day before the second modulus brings negatives into range: -30 becomes ((-30) +
        // 1440) % 1440 = 1410, which formats as "23:30".
        var wrapped = ((minutes % MinutesPerDay) + MinutesPerDay) % MinutesPerDay;
        return FormattableString.Invariant($"{wrapped / 60:00}:{wrapped % 60:00}");
    }

    /// <summary>
    /// Download → Extract → Install strip, derived from existing state (both the API group
    /// status and the local operation state) rather than a stored column.
    /// </summary>
    public static StageStrip StagesFor(string groupStatus, string? operationState, bool installedFromThisBox = false) => installedFromThisBox && groupStatus == "Complete"
            ? new StageStrip(StageState.Done, StageState.Done, StageState.Done)
            : operationState switch
            {
                null => groupStatus switch
                {
                    "Complete" => new StageStrip(StageState.Done, StageState.Pending, StageState.Pending),  // downloaded, never installed on this PC
                    "Error" => new StageStrip(StageState.Failed, StageState.Pending, StageState.Pending),
                    _ => new StageStrip(StageState.Current, StageState.Pending, StageState.Pending),
                },

                "Installed" => new StageStrip(StageState.Done, StageState.Done, StageState.Done),

                "ValidatingArchive" or "PreparingPrerequisites" or "Extracting" or "DetectingInstaller" or "MountingImage"
                                        => new StageStrip(StageState.Done, StageState.Current, StageState.Pending),
                "Installing" or "VerifyingInstallation" or "DetectingExecutable"
                                        => new StageStrip(StageState.Done, StageState.Done, StageState.Current),

                "InstallerNotFound" or "InsufficientDiskSpace" or "MissingPart" or "MountFailed"
                or "ArchiveInvalid" or "ExtractionFailed"
                                        => new StageStrip(StageState.Done, StageState.Failed, StageState.Pending),
                "InstallationFailed" or "ExecutableNotFound" or "ManualInstallationPending"
                                        => new StageStrip(StageState.Done, StageState.Done, StageState.Failed),
                _ => new StageStrip(StageState.Done, StageState.Pending, StageState.Pending),
            };
}

/// <summary>
/// Reads the game-client state instead of keeping a second copy of "is a game running":
/// that copy already exists in the play-session store.
/// </summary>
internal sealed class GameActivity : IGameActivity
{
    private readonly IPlaySessionService _sessions;

    public GameActivity(IPlaySessionService sessions) => _sessions = sessions;

    /// <summary>
    /// Asks the session store on every read, so the answer always matches the current session state
    /// and is never cached.
    /// </summary>
    public bool IsAnyGameRunning => _sessions.GetRunningContentIds().Count > 0;

    public bool IsRunning(int contentId) => _sessions.GetRunningContentIds().Contains(contentId);
}

/// <summary>
/// The schedule + throttle worker. Everything it drives is an ordinary queue operation, so no
/// download logic lives here — only the decisions about when to make them.
/// </summary>
/// <remarks>
/// State that must survive an app restart but is not a setting lives in <c>config</c> (the
/// pause-bookkeeping deliberately does NOT — a restart resetting it is better than resuming
/// something unexpectedly). The tick runs on its own timer rather than being driven from the UI
/// refresh: the download window has to act whether or not a window is open.
/// </remarks>
internal sealed class DownloadAutomationService : IDownloadAutomationService, IDisposable
{
    /// <summary>
    /// The time window is checked at most every 30 seconds, so a pause or resume can land up to
    /// half a minute after the boundary passes.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly IAppConfigRepository _config;
    private readonly IDownloadManagerService _downloads;
    private readonly IGameActivity _games;
    private readonly ISettingsService _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<DownloadAutomationService> _logger;
    private readonly INotificationService? _notifications;

    // One tick at a time: the timer and a manual UI Refresh can otherwise interleave a
    // check-then-act across the awaits below.
    private readonly SemaphoreSlim _tickGate = new(1, 1);

    // What this layer paused, so closing the window resumes exactly those and not a download the
    // user paused themselves. Deliberately not persisted: after a restart "I paused this" is
    // unknowable, and resuming everything paused-looking would be the surprising fix.
    private readonly HashSet<Guid> _pausedBySchedule = [];
    /// <summary>
    /// Downloads this layer gave the game-time speed limit, so that only those are restored when
    /// the game ends. Not persisted either.
    /// </summary>
    private readonly HashSet<Guid> _throttled = [];

    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Null means there has been no reading yet, so the first scheduled tick inside the window
    /// counts as the window just opening.
    /// </summary>
    private bool? _wasInside;
    /// <summary>
    /// Set when the user resumes by hand outside the window, which stops later ticks from pausing
    /// again until the window opens or the settings change.
    /// </summary>
    private bool _manualOverride;
    private bool _started;

    public DownloadAutomationService(
        IAppConfigRepository config,
        IDownloadManagerService downloads,
        IGameActivity games,
        ISettingsService settings,
        TimeProvider time,
        ILogger<DownloadAutomationService> logger,
        INotificationService? notifications = null)
    {
        _notifications = notifications;
        _config = config;
        _downloads = downloads;
        _games = games;
        _settings = settings;
        _time = time;
        _logger = logger;
    }

    public async Task<DownloadAutomation> GetAsync(CancellationToken cancellationToken = default) =>
        DownloadAutomation.Parse(await _config.GetDownloadAutomationJsonAsync(cancellationToken).ConfigureAwait(false));

    public async Task SaveAsync(DownloadAutomation automation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(automation);
        await _config.SetDownloadAutomationJsonAsync(automation.ToJson(), cancellationToken).ConfigureAwait(false);

        // A changed schedule is a fresh decision: a stale "I already overrode this" must not
        // outlive the settings that made that call.
        _manualOverride = false;
        await TickAsync(cancellationToken).ConfigureAwait(false);
    }

    public void NoteManualResume() => _manualOverride = true;

    public void Start()
    {
        // Guards against a second timer loop. The flag is not synchronised, so Start has to be
        // called from a single thread.
        if (_started)
        {
            return;
        }

        _started = true;
        _ = Task.Run(async () =>
        {
            // Built on the injected TimeProvider, so tests can advance the tick without waiting on
            // real time.
            using var timer = new PeriodicTimer(Every, _time);
            try
            {
                // Cancelling _stop ends the wait by throwing; the empty catch below turns that
                // throw into a normal exit.
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                {
                    await TickAsync(_stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        await _tickGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Settings and the task list are re-read on every tick, so a change saved elsewhere
            // takes effect on the next tick.
            var automation = await GetAsync(cancellationToken).ConfigureAwait(false);
            var tasks = await _downloads.GetAllAsync(cancellationToken).ConfigureAwait(false);

            // The schedule runs before the throttle, so the throttle sees the statuses from the
            // start of the tick. It does not see any pause the schedule made in this tick.
            await ApplyScheduleAsync(automation, tasks, cancellationToken).ConfigureAwait(false);
            await ApplyThrottleAsync(automation, tasks, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A settings read or a queue call failing must not kill the worker — the next tick
            // retries, which is the right recovery for a transient storage/engine error.
            _logger.LogWarning(exception, "Download automation check failed");
        }
        finally
        {
            _tickGate.Release();
        }
    }

    private async Task ApplyScheduleAsync(
        DownloadAutomation automation,
        IReadOnlyList<DownloadTaskView> tasks,
        CancellationToken cancellationToken)
    {
        if (!automation.ScheduleEnabled)
        {
            // Turning the schedule off must not leave its own pauses behind.
            await ResumePausedBySchedule(tasks, cancellationToken).ConfigureAwait(false);
            // Dropping the last reading means that turning the schedule back on while inside the
            // window counts as the window just opening.
            _wasInside = null;
            _manualOverride = false;
            return;
        }

        var now = _time.GetLocalNow();
        var inside = DownloadAutomationLogic.IsInsideWindow(
            automation.WindowStartMinutes, automation.WindowEndMinutes, now.Hour * 60 + now.Minute);

        if (inside)
        {
            // True on the first reading and on every change from outside to inside.
            var justOpened = _wasInside is not true;

            // Reopening the window releases whatever was paused for it. Explicitly NOT
            // resume-all: that would un-pause downloads the person paused themselves.
            await ResumePausedBySchedule(tasks, cancellationToken).ConfigureAwait(false);

            // Only when the window has just opened: resume what was interrupted.
            if (justOpened)
            {
                // Interrupted downloads are resumed only when the window opens. Resuming them on
                // every tick would fight a user who leaves one interrupted.
                foreach (var task in tasks.Where(t => t.Status == "Interrupted"))
                {
                    await _downloads.ResumeAsync(task.Id, cancellationToken).ConfigureAwait(false);
                }
            }

            _manualOverride = false;
        }
        else if (!_manualOverride)
        {
            var pausedNow = 0;
            foreach (var task in tasks.Where(t => t.Status is "Active" or "Queued"))
            {
                var result = await _downloads.PauseAsync(task.Id, cancellationToken).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    // Only successful pauses are recorded, so a download that refused the pause is
                    // never later resumed as if this layer owned it.
                    _pausedBySchedule.Add(task.Id);
                    pausedNow++;
                }
            }

            if (pausedNow > 0)
            {
                _notifications?.ShowDownloadsPausedBySchedule(pausedNow);
            }
        }

        _wasInside = inside;
    }

    private async Task ResumePausedBySchedule(IReadOnlyList<DownloadTaskView> tasks, CancellationToken cancellationToken)
    {
        if (_pausedBySchedule.Count == 0)
        {
            return;
        }

        var resumed = 0;
        // A recorded download the user has since resumed, removed or finished is skipped, but it
        // is still dropped from the set below.
        foreach (var task in tasks.Where(t => _pausedBySchedule.Contains(t.Id) && t.Status == "Paused"))
        {
            await _downloads.ResumeAsync(task.Id, cancellationToken).ConfigureAwait(false);
            resumed++;
        }

        // Cleared even when nothing matched, so no record outlives one reopening of the window.
        _pausedBySchedule.Clear();
        if (resumed > 0)
        {
            _notifications?.ShowDownloadsResumedBySchedule(resumed);
        }
    }

    private async Task ApplyThrottleAsync(
        DownloadAutomation automation,
        IReadOnlyList<DownloadTaskView> tasks,
        CancellationToken cancellationToken)
    {
        // Only downloads not yet in _throttled are touched, so each one gets the limit once rather
        // than on every tick.
        if (automation.ThrottleDuringGameEnabled && _games.IsAnyGameRunning)
        {
            foreach (var task in tasks.Where(t =>
                t.Status is "Active" or "Queued"
                && !_throttled.Contains(t.Id)))
            {
                var result = await _downloads
                    .SetSpeedLimitAsync(task.Id, automation.ThrottleKbps, cancellationToken)
                    .ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    _throttled.Add(task.Id);
                }
            }

            return;
        }

        // The game stopped (or throttling was turned off): put the user's own limit back rather
        // than leaving the throttle in place.
        if (_throttled.Count == 0)
        {
            return;
        }

        // Reads the user's current limit at the moment of release, not the value in force when the
        // throttle began.
        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // Iterates over a copy of the set, so clearing it afterwards is safe. A download that has
        // since finished still gets the call.
        foreach (var id in _throttled.ToList())
        {
            await _downloads.SetSpeedLimitAsync(id, settings.SpeedLimitKbps, cancellationToken).ConfigureAwait(false);
        }

        _throttled.Clear();
    }

    public void Dispose()
    {
        // Stops the timer loop. Disposing the gate afterwards can make a tick that is still
        // running throw when it releases.
        _stop.Cancel();
        _stop.Dispose();
        _tickGate.Dispose();
    }
}
