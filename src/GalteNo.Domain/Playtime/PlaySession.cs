namespace GalteNo.Domain.Playtime;

/// <summary>
/// One contiguous run of gameplay, together with the process it was tracking.
/// </summary>
public sealed record PlaySession(
    Guid Id,
    int ContentId,
    DateTime StartedAtUtc,
    DateTime? EndedAtUtc,
    DateTime LastSeenAtUtc,
    int DurationSeconds,
    PlaySessionEndReason? EndReason,
    PlayLaunchSource LaunchSource,
    // Process identity of the tracked game.
    int ProcessId,
    DateTime ProcessStartTimeUtc);
