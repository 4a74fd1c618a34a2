/*
 * Records how long each game runs, as one play session row per launch, and serves playtime totals
 * built from those rows. BeginAsync opens a row and keeps it in an in-memory table. A heartbeat
 * writes the counted seconds of every open session back to its row as a checkpoint, and EndAsync
 * closes the row when the launcher or a process watcher reports the exit. InitializeAsync settles
 * rows left open by an earlier run, re-attaching to games still running, and only then starts the
 * heartbeat, so checkpoints happen only after it has run. The read methods work from stored rows
 * filtered by the countable rule, and split or clip each session by local day or by window.
 */
using Microsoft.Extensions.Logging;
using GalteNo.AppServices.Messages;
using GalteNo.Domain.Playtime;
using GalteNo.Installation;
using GalteNo.Storage;
using System.Runtime.Versioning;

namespace GalteNo.AppServices;

[SupportedOSPlatform("windows")]
internal sealed class PlaySessionService : IPlaySessionService, IDisposable
{
    // The start time of a same-numbered process read back after a restart must
    // agree with the one stored when the session began, within this tolerance.
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

    private readonly IPlaySessionRepository _repository;
    private readonly IGameLauncher _launcher;
    private readonly IAppMessenger _messenger;
    private readonly IProcessInspector _inspector;
    private readonly TimeProvider _time;
    private readonly ILogger<PlaySessionService> _logger;
    /// <summary>
    /// Serialises every change to the session table and its rows across InitializeAsync,
    /// BeginAsync, TickAsync and EndAsync. It is not reentrant, so none of these may call another
    /// while holding it; the read methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // The running sessions keyed by content id, each with the open row and the
    // seconds counted for it so far. Access to this dictionary goes through the
    // gate above.
    private readonly Dictionary<int, ActiveSession> _active = [];
    /// <summary>
    /// Content ids with a running game, mirrored from _active under its own lock so
    /// GetRunningContentIds can answer synchronously without waiting on the async gate.
    /// </summary>
    private readonly HashSet<int> _running = [];
    private readonly object _runningLock = new();

    /// <summary>
    /// Created once by StartHeartbeat; while it is non-null, no second loop can start.
    /// </summary>
    private CancellationTokenSource? _loop;
    private bool _disposed;

    public PlaySessionService(
        IPlaySessionRepository repository,
        IGameLauncher launcher,
        IAppMessenger messenger,
        IProcessInspector inspector,
        TimeProvider time,
        ILogger<PlaySessionService> logger)
    {
        _repository = repository;
        _launcher = launcher;
        _messenger = messenger;
        _inspector = inspector;
        _time = time;
        _logger = logger;

        // From here on, exits reported by the launcher close sessions. An exit that matches no
        // active session is ignored by EndAsync.
        _launcher.ProcessExited += OnLauncherProcessExited;
    }

    #region Lifecycle

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Taken once, so every re-attached session resumes counting from the same instant.
            var now = _time.GetUtcNow().UtcDateTime;
            var openSessions = await _repository.GetOpenAsync(cancellationToken).ConfigureAwait(false);

            foreach (var session in openSessions)
            {
                // A process counts as still running only if the inspector returns a start time for
                // its id and that time matches the stored one within StartTimeTolerance. A stored
                // 10:00:00.5 and a read 10:00:01.9 differ by 1.4 s and match, while a reused id
                // started minutes later does not.
                var stillRunning = _inspector.GetStartTimeUtc(session.ProcessId) is { } started
                                   && (started - session.ProcessStartTimeUtc).Duration() <= StartTimeTolerance;

                // Re-attach to a game that is still running; a second open row for
                // a game already re-attached is closed instead.
                IDisposable? watcher = null;
                if (stillRunning && !_active.ContainsKey(session.ContentId))
                {
                    var contentId = session.ContentId;
                    var processId = session.ProcessId;

                    // The exit callback calls EndAsync, which waits on the gate held here, so even
                    // an immediate exit still finds the entry added below.
                    watcher = _inspector.WatchExit(processId, () => EndAsync(contentId, processId, PlaySessionEndReason.Exited));
                }

                if (watcher is not null)
                {
                    // The stored duration is carried over; counting resumes from now.
                    _active[session.ContentId] = new ActiveSession(session, session.DurationSeconds, now, watcher);
                    MarkRunning(session.ContentId, running: true);
                    _logger.LogInformation("Re-attached to play session of content {ContentId} (pid {Pid})",
                        session.ContentId, session.ProcessId);
                }
                else
                {
                    // Rows that are not re-attached, including any whose watcher could not be set
                    // up, are closed at their last checkpoint with the duration stored then, so no
                    // time after that checkpoint is added.
                    await CloseAsync(session, session.LastSeenAtUtc, session.DurationSeconds, PlaySessionEndReason.Reconciled, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        // Started after the gate is released, since each tick takes the gate itself; calling
        // InitializeAsync again does not start a second loop.
        StartHeartbeat();
    }

    public async Task BeginAsync(int contentId, int processId, PlayLaunchSource source,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One open session per game at a time: a repeated Begin for the same
            // content (a double click racing the launch) must not leave two rows
            // open.
            if (_active.ContainsKey(contentId))
            {
                // The duplicate call adds no row and publishes no change message.
                return;
            }

            var now = _time.GetUtcNow().UtcDateTime;

            // The start time is what lets a later run of *this* process recognise
            // its own game rather than an unrelated process that reused the id. A
            // null reading falls back to now.
            var startTime = _inspector.GetStartTimeUtc(processId) ?? now;

            var session = new PlaySession(
                Id: Guid.NewGuid(),
                ContentId: contentId,
                StartedAtUtc: now,
                EndedAtUtc: null,
                LastSeenAtUtc: now,
                DurationSeconds: 0,
                EndReason: null,
                LaunchSource: source,
                ProcessId: processId,
                ProcessStartTimeUtc: startTime);

            // The row is stored before the in-memory entry exists, so if AddAsync throws, nothing
            // is marked running.
            await _repository.AddAsync(session, cancellationToken).ConfigureAwait(false);

            // No watcher is kept: the exit of a game started this way is expected through the
            // launcher's ProcessExited event.
            _active[contentId] = new ActiveSession(session, seconds: 0.0, lastSeenUtc: now, watcher: null);
            MarkRunning(contentId, running: true);
        }
        finally
        {
            _gate.Release();
        }

        // Published after the gate is released, so a handler that calls back into a gated method
        // does not block on the gate held here.
        _messenger.Publish(new PlaySessionChangedMessage(contentId, IsRunning: true));
    }

    private void MarkRunning(int contentId, bool running)
    {
        lock (_runningLock)
        {
            if (running) _running.Add(contentId);
            else _running.Remove(contentId);
        }
    }

    /// <summary>
    /// One checkpoint: counts the seconds since the last one and writes the session
    /// back, so a crash right now loses at most the gap until the next tick.
    /// </summary>
    internal async Task TickAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = _time.GetUtcNow().UtcDateTime;

            foreach (var active in _active.Values.ToList())
            {
                var counted = PlaySessionMath.CountedSeconds(active.LastSeenUtc, now, PlaySessionMath.HeartbeatInterval);
                // Seconds keeps the fraction and DurationSeconds is rounded from the total each
                // time, so rounding does not pile up across ticks. At 59.6 s the row stores 60,
                // and the next tick adds to 59.6, not to 60.
                active.Seconds += counted;
                active.LastSeenUtc = now;

                var session = active.Session with { LastSeenAtUtc = now, DurationSeconds = (int)Math.Round(active.Seconds) };
                active.Session = session;

                // If a write throws, the loop stops and the remaining sessions wait for the next
                // tick. The in-memory total of the failed one has already advanced, so the next
                // successful write still includes those seconds.
                await _repository.UpdateAsync(session, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The returned task is discarded; EndAsync catches and logs failures while closing the row.
    /// </summary>
    private void OnLauncherProcessExited(object? sender, GameProcessExitedEventArgs e)
        => EndAsync(e.ContentId, e.ProcessId, PlaySessionEndReason.Exited);

    internal async Task EndAsync(int contentId, int processId, PlaySessionEndReason reason)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        ActiveSession active;
        try
        {
            if (!_active.TryGetValue(contentId, out active!) || active.Session.ProcessId != processId)
            {
                // Already closed, or a session for a different (possibly re-launched)
                // process: the newest one wins and this exit names an older one.
                return;
            }

            // The entry is removed before the row is written. If CloseAsync throws, the game is no
            // longer tracked and its row stays open in the repository for the next InitializeAsync
            // to settle.
            _active.Remove(contentId);
            MarkRunning(contentId, running: false);
            // Re-attached sessions own a watcher that is released here; for sessions started
            // through BeginAsync it is null.
            active.Watcher?.Dispose();

            var now = _time.GetUtcNow().UtcDateTime;
            // The gap since the last checkpoint is counted with the same rule the heartbeat uses,
            // added to the unrounded total, and rounded once.
            var counted = active.Seconds
                          + PlaySessionMath.CountedSeconds(active.LastSeenUtc, now, PlaySessionMath.HeartbeatInterval);

            // Closing ignores cancellation, as an exit arrives without a token.
            await CloseAsync(active.Session, now, (int)Math.Round(counted), reason, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not close the play session of content {ContentId}", contentId);
            // No change message is published when the row could not be written.
            return;
        }
        finally
        {
            _gate.Release();
        }

        _messenger.Publish(new PlaySessionChangedMessage(contentId, IsRunning: false));
    }

    private async Task CloseAsync(PlaySession session, DateTime endedAtUtc, int durationSeconds,
        PlaySessionEndReason reason, CancellationToken cancellationToken)
    {
        // LastSeenAtUtc is set to the end time too, so a closed row's last checkpoint matches its
        // end.
        var closed = session with
        {
            EndedAtUtc = endedAtUtc,
            LastSeenAtUtc = endedAtUtc,
            DurationSeconds = durationSeconds,
            EndReason = reason
        };

        await _repository.UpdateAsync(closed, cancellationToken).ConfigureAwait(false);
    }

    private void StartHeartbeat()
    {
        // Runs at most once per instance and never after Dispose.
        if (_loop is not null || _disposed)
        {
            return;
        }

        _loop = new CancellationTokenSource();
        var token = _loop.Token;

        _ = Task.Run(async () =>
        {
            // Ticks come from the injected TimeProvider, so a test clock can drive the heartbeat.
            using var timer = new PeriodicTimer(PlaySessionMath.HeartbeatInterval, _time);
            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    try
                    {
                        // A failed tick is logged and the loop goes on; only cancellation ends it.
                        await TickAsync(token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Play session heartbeat failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
        }, token);
    }

    #endregion

    #region Reads

    public async Task<GamePlaytime> GetGamePlaytimeAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // Countable only, with the same rule the time summary follows -- so a
        // game's row and the total above it never disagree about noise.
        var sessions = await GetSessionsAsync(contentId, cancellationToken).ConfigureAwait(false);

        // With no countable sessions this gives zero seconds, zero sessions and a null last start.
        return Summarize(contentId, sessions);
    }

    public async Task<IReadOnlyList<GamePlaytime>> GetRecentGamesAsync(int count, CancellationToken cancellationToken = default)
    {
        // All rows are grouped, not only countable ones. A game whose sessions all fail the
        // countable rule still appears with zero seconds and zero sessions, and its latest start
        // still places it in the order.
        var sessions = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return sessions
            .GroupBy(s => s.ContentId)
            .Select(g => new GamePlaytime(
                g.Key,
                g.Where(s => PlaySessionMath.IsCountable(s.DurationSeconds)).Sum(s => (long)s.DurationSeconds),
                g.Count(s => PlaySessionMath.IsCountable(s.DurationSeconds)),
                g.Max(s => s.StartedAtUtc)))
            .OrderByDescending(p => p.LastStartedAtUtc)
            .Take(Math.Max(0, count))
            .ToList();
    }

    public async Task<IReadOnlyList<GamePlaytime>> GetMostPlayedAsync(int count, CancellationToken cancellationToken = default)
    {
        // Games without a countable session are absent here, unlike in GetRecentGamesAsync.
        var sessions = await CountedAsync(cancellationToken).ConfigureAwait(false);

        return sessions
            .GroupBy(s => s.ContentId)
            .Select(g => Summarize(g.Key, g.ToList()))
            .OrderByDescending(p => p.TotalSeconds)
            .Take(Math.Max(0, count))
            .ToList();
    }

    public async Task<TimeSpan> GetTotalAsync(CancellationToken cancellationToken = default)
    {
        var sessions = await CountedAsync(cancellationToken).ConfigureAwait(false);

        // Summed as long so a long history cannot overflow int.
        return TimeSpan.FromSeconds(sessions.Sum(s => (long)s.DurationSeconds));
    }

    public async Task<IReadOnlyDictionary<DateOnly, double>> GetDailySecondsAsync(DateOnly fromDay, DateOnly toDay,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<DateOnly, double>();
        // Every day of the range is present with zero, so days without play still appear; if
        // fromDay is after toDay, the result is empty.
        for (var day = fromDay; day <= toDay; day = day.AddDays(1))
        {
            result[day] = 0d;
        }

        var sessions = await CountedAsync(cancellationToken).ConfigureAwait(false);
        foreach (var session in sessions)
        {
            // A session can run across midnight, so its time is split by local day.
            var endedLocal = (session.EndedAtUtc ?? session.LastSeenAtUtc).ToLocalTime();

            foreach (var (day, seconds) in PlaySessionMath.SplitAcrossLocalDays(endedLocal, session.DurationSeconds))
            {
                // Parts that fall on days outside the range are dropped.
                if (result.ContainsKey(day))
                {
                    result[day] += seconds;
                }
            }
        }

        return result;
    }

    public async Task<IReadOnlyList<double>> GetWindowSecondsAsync(
        IReadOnlyList<(DateTime FromLocal, DateTime ToLocal)> windows, int? contentId = null,
        CancellationToken cancellationToken = default)
    {
        // One total per window, in the same order. A session adds to every window it overlaps, so
        // overlapping windows each count the shared time.
        var totals = new double[windows.Count];
        var sessions = await CountedAsync(cancellationToken).ConfigureAwait(false);

        // A null contentId takes every game.
        foreach (var session in sessions.Where(s => contentId is null || s.ContentId == contentId.Value).ToList())
        {
            var endedLocal = (session.EndedAtUtc ?? session.LastSeenAtUtc).ToLocalTime();

            for (var i = 0; i < windows.Count; i++)
            {
                totals[i] += PlaySessionMath.OverlapSeconds(endedLocal, session.DurationSeconds, windows[i].FromLocal, windows[i].ToLocal);
            }
        }

        return totals;
    }

    public async Task<IReadOnlyList<GamePlaytime>> GetGamesInWindowAsync(DateTime fromLocal, DateTime toLocal,
        CancellationToken cancellationToken = default)
    {
        // Clipped by overlap, not counted by end time, so a session spanning
        // midnight charges each window only with the part that is inside it.
        var sessions = await CountedAsync(cancellationToken).ConfigureAwait(false);

        // Games whose sessions miss the window are absent. For the rest, SessionCount and the
        // latest start come only from overlapping sessions, and the total is rounded once after
        // summing, so three parts of 0.4 s give 1 s rather than 0.
        return sessions
            .Select(session =>
            {
                var endedLocal = (session.EndedAtUtc ?? session.LastSeenAtUtc).ToLocalTime();

                return (Session: session, Seconds: PlaySessionMath.OverlapSeconds(endedLocal, session.DurationSeconds, fromLocal, toLocal));
            })
            .Where(x => x.Seconds > 0)
            .GroupBy(x => x.Session.ContentId)
            .Select(g => new GamePlaytime(
                g.Key,
                (long)Math.Round(g.Sum(x => x.Seconds)),
                g.Count(),
                g.Max(x => (DateTime?)x.Session.StartedAtUtc)))
            .OrderByDescending(p => p.TotalSeconds)
            .ToList();
    }

    public async Task<PlayRangeSummary> GetRangeSummaryAsync(DateOnly fromDay, DateOnly toDay, int? contentId = null,
        CancellationToken cancellationToken = default)
    {
        var sessions = (await CountedAsync(cancellationToken).ConfigureAwait(false))
            .Where(s => contentId is null || s.ContentId == contentId.Value)
            .ToList();

        var total = 0d;
        var sessionCount = 0;
        // Stays 0 when no session ends inside the range.
        var longest = 0;

        foreach (var session in sessions)
        {
            var endedLocal = (session.EndedAtUtc ?? session.LastSeenAtUtc).ToLocalTime();

            // The session itself is counted, with its whole length, on the day it
            // ended; its seconds are charged to the days they overlap.
            var ended = DateOnly.FromDateTime(endedLocal);
            // A session that ends on the first day of the range counts towards sessionCount and
            // longest with its full length, even when some of its seconds fall on the day before,
            // which the total leaves out.
            if (ended >= fromDay && ended <= toDay)
            {
                sessionCount++;
                longest = Math.Max(longest, session.DurationSeconds);
            }

            foreach (var (day, seconds) in PlaySessionMath.SplitAcrossLocalDays(endedLocal, session.DurationSeconds))
            {
                if (day >= fromDay && day <= toDay)
                {
                    total += seconds;
                }
            }
        }

        return new PlayRangeSummary(total, sessionCount, longest);
    }

    public IReadOnlySet<int> GetRunningContentIds()
    {
        lock (_runningLock)
        {
            // A copy is returned so callers never see the set change while they iterate it.
            return _running.ToHashSet();
        }
    }

    public async Task<IReadOnlyList<PlaySession>> GetSessionsAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var sessions = await _repository.GetByContentAsync(contentId, cancellationToken).ConfigureAwait(false);
        // Uses the same countable rule as the totals, so a game's session list and its summary
        // agree.
        return sessions.Where(s => PlaySessionMath.IsCountable(s.DurationSeconds)).ToList();
    }

    private async Task<IReadOnlyList<PlaySession>> CountedAsync(CancellationToken cancellationToken)
    {
        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return all.Where(s => PlaySessionMath.IsCountable(s.DurationSeconds)).ToList();
    }

    /// <summary>
    /// LastStartedAtUtc is null for an empty list, since Max over no DateTime values would throw.
    /// </summary>
    private static GamePlaytime Summarize(int contentId, IReadOnlyList<PlaySession> sessions)
        => new(
            ContentId: contentId,
            TotalSeconds: sessions.Sum(s => (long)s.DurationSeconds),
            SessionCount: sessions.Count,
            LastStartedAtUtc: sessions.Count > 0 ? sessions.Max(s => s.StartedAtUtc) : null);

    #endregion



    #region Disposable

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;

        // Unsubscribed first so no further launcher exit starts EndAsync during shutdown.
        _launcher.ProcessExited -= OnLauncherProcessExited;

        _loop?.Cancel();

        // Write a final checkpoint for what is still running, so the time since
        // the last tick is not lost. The heartbeat loop is not waited on.
        try
        {
            // Runs synchronously and takes the gate, so it waits for a tick already in progress.
            TickAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Final play session checkpoint failed");
        }

        // Watchers are released but the rows stay open; the next InitializeAsync re-attaches or
        // closes them.
        foreach (var active in _active.Values)
        {
            active.Watcher?.Dispose();
        }

        _loop?.Dispose();
        // Disposed last, after the final tick has released it.
        _gate.Dispose();
    }

    /// <summary>
    /// Mutable state of one running session: the latest row written, the unrounded seconds counted
    /// so far, the time they were counted up to, and the exit watcher if there is one.
    /// </summary>
    private sealed class ActiveSession
    {
        public ActiveSession(PlaySession session, double seconds, DateTime lastSeenUtc, IDisposable? watcher)
        {
            Session = session;
            Seconds = seconds;
            LastSeenUtc = lastSeenUtc;
            Watcher = watcher;
        }

        /// <summary>
        /// Replaced with a new record copy at each tick; the record itself is not changed.
        /// </summary>
        public PlaySession Session { get; set; }
        public double Seconds { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public IDisposable? Watcher { get; }
    }

    #endregion
}
