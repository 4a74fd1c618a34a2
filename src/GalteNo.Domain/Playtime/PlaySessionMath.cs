namespace GalteNo.Domain.Playtime;

/// <summary>Pure helpers for counting play time accurately and attributing it to a day.</summary>
public static class PlaySessionMath
{
    /// <summary>The heartbeat cadence the tracker aims for.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    /// <summary>Sessions shorter than this don't count for streaks or the daily goal.</summary>
    public const int MinimumSessionSeconds = 30;

    /// <summary>
    /// Elapsed seconds to credit for an observation, capped at two heartbeat intervals so that a
    /// suspend (sleep) or a long missing process can't inflate play time.
    /// </summary>
    public static double CountedSeconds(DateTime previousSeenUtc, DateTime nowUtc, TimeSpan interval)
    {
        var elapsed = (nowUtc - previousSeenUtc).TotalSeconds;
        // A clock that moved backward or a repeated timestamp credits nothing rather than negative
        // time.
        if (elapsed <= 0) return 0;
        // With a 30-second interval, a 10-minute gap from sleep credits only 60 seconds.
        return Math.Min(elapsed, 2 * interval.TotalSeconds);
    }

    /// <summary>
    /// How many seconds of a session — which ended at <paramref name="endLocal"/> and lasted
    /// <paramref name="seconds"/> — overlap the local window [<paramref name="fromLocal"/>, <paramref name="toLocal"/>).
    /// </summary>
    public static double OverlapSeconds(DateTime endLocal, double seconds, DateTime fromLocal, DateTime toLocal)
    {
        if (seconds <= 0 || toLocal <= fromLocal) return 0;

        // The start is rebuilt backward from the end, so the seconds should be the session's
        // counted duration.
        var startLocal = endLocal.AddSeconds(-seconds);
        var clippedStart = startLocal > fromLocal ? startLocal : fromLocal;
        var clippedEnd = endLocal < toLocal ? endLocal : toLocal;

        // Sessions entirely outside the window give 0, not a negative span.
        return clippedEnd > clippedStart ? (clippedEnd - clippedStart).TotalSeconds : 0;
    }

    /// <summary>Whether a session of this length counts toward streaks and the daily goal.</summary>
    public static bool IsCountable(double seconds) => seconds >= MinimumSessionSeconds;

    /// <summary>
    /// Attribute a session to calendar days by splitting it at local-midnight boundaries, so a
    /// session spanning midnight isn't charged entirely to the day it ended on.
    /// </summary>
    public static IReadOnlyList<(DateOnly Day, double Seconds)> SplitAcrossLocalDays(DateTime endLocal, double seconds)
    {
        var parts = new List<(DateOnly, double)>();
        if (seconds <= 0) return parts;

        var remaining = seconds;
        var cursor = endLocal;
        while (remaining > 0)
        {
            var dayStart = cursor.Date;
            var secondsIntoDay = (cursor - dayStart).TotalSeconds;
            // At exactly midnight the cursor belongs to the previous day, so that whole day is
            // available to take from.
            if (secondsIntoDay <= 0)
            {
                cursor = dayStart;
                dayStart = cursor.AddDays(-1);
                secondsIntoDay = 86_400;
            }

            // With an end at 00:10 and 1200 seconds, this takes 600 for today, then 600 for
            // yesterday.
            var take = Math.Min(remaining, secondsIntoDay);
            parts.Add((DateOnly.FromDateTime(dayStart), take));
            remaining -= take;
            cursor = dayStart;
        }

        // Parts are built newest-first while walking backward, so they are reversed to return the
        // oldest day first.
        parts.Reverse();
        return parts;
    }
}
