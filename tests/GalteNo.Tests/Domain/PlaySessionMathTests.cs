/*
 * Checks the playtime arithmetic: how many seconds one heartbeat may add, how much of a session
 * falls inside a time window, the minimum countable length, and how a session is charged to local
 * calendar days. In the overlap cases a session is its end time minus its length. For example, one
 * ending at 12:30 after 3600 seconds runs 11:30 to 12:30, so 1800 seconds fall inside the 11:00 to
 * 12:00 window.
 */
using GalteNo.Domain.Playtime;

namespace GalteNo.Tests.Domain;

public class PlaySessionMathTests
{
    private static readonly DateTime Now = new(2024, 3, 20, 12, 0, 0);

    /// <summary>
    /// A 600-second gap counts only 60 seconds, twice the heartbeat interval, and a negative gap
    /// counts 0.
    /// </summary>
    [Theory]
    [InlineData(10, 10)]
    [InlineData(600, 60)]
    [InlineData(-30, 0)]
    public void CountedSeconds_is_capped_at_two_heartbeats(int elapsed, double expected) =>
        Assert.Equal(expected, PlaySessionMath.CountedSeconds(Now.AddSeconds(-elapsed), Now, PlaySessionMath.HeartbeatInterval));

    // Window is 11:00-12:00; the session ends at Now + endOffset minutes.
    [Theory]
    [InlineData(-10, 1200, 1200)]
    [InlineData(-50, 1200, 600)]
    [InlineData(30, 3600, 1800)]
    [InlineData(-70, 600, 0)]
    [InlineData(-10, 0, 0)]
    public void OverlapSeconds_clips_the_session_to_the_window(int endOffsetMinutes, double seconds, double expected) =>
        Assert.Equal(expected, PlaySessionMath.OverlapSeconds(Now.AddMinutes(endOffsetMinutes), seconds, Now.AddHours(-1), Now));

    [Fact]
    public void IsCountable_starts_at_the_minimum()
    {
        // Half a second below the minimum is not countable; the minimum itself is.
        Assert.False(PlaySessionMath.IsCountable(PlaySessionMath.MinimumSessionSeconds - 0.5));
        Assert.True(PlaySessionMath.IsCountable(PlaySessionMath.MinimumSessionSeconds));
    }

    /// <summary>
    /// Ending at 00:10 after 1200 seconds splits 600 seconds to each day, and ending exactly at
    /// midnight charges everything to the day before. Two full days ending at 01:00 start at 01:00
    /// on the 18th, giving 82800 seconds, which is 23 hours. Zero seconds gives no parts.
    /// </summary>
    [Theory]
    [InlineData("2024-03-20T00:10:00", 1200, "2024-03-19=600|2024-03-20=600")]
    [InlineData("2024-03-20T00:00:00", 3600, "2024-03-19=3600")]
    [InlineData("2024-03-20T01:00:00", 2 * 86400.0, "2024-03-18=82800|2024-03-19=86400|2024-03-20=3600")]
    [InlineData("2024-03-20T12:00:00", 0, "")]
    public void SplitAcrossLocalDays_charges_each_day_its_share(string end, double seconds, string expected)
    {
        // Parsing with the invariant culture reads the date text the same way on any machine.
        var parts = PlaySessionMath.SplitAcrossLocalDays(DateTime.Parse(end, System.Globalization.CultureInfo.InvariantCulture), seconds);
        Assert.Equal(expected, string.Join('|', parts.Select(p => $"{p.Day:yyyy-MM-dd}={p.Seconds}")));
    }
}
