/*
 * One play session by Guid: launch source, UTC start, last-seen and optional end times, duration
 * in seconds, end reason, and the game's process id and process start time.
 */
namespace GalteNo.Storage.Entities;

internal sealed class PlaySessionEntity
{
    public Guid Id { get; set; }
    public int ContentId { get; set; }
    public string LaunchSource { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public int DurationSeconds { get; set; }
    public string? EndReason { get; set; }
    public int ProcessId { get; set; }
    public DateTime ProcessStartTimeUtc { get; set; }
}
