namespace GalteNo.AppServices;

/// <summary>How a cache warm-up went.</summary>
/// <param name="Requested">Saved lines found for the catalogue.</param>
/// <param name="Sent">Lines that reached the agent (equals <paramref name="Requested"/> when complete).</param>
/// <param name="Frames">Pipe frames the transfer took.</param>
/// <param name="ReadMs">Time spent reading from the database.</param>
/// <param name="TransferMs">Time spent pushing over the pipe.</param>
/// <param name="Completed">Whether every saved line reached the agent.</param>
public sealed record WarmUpOutcome(
    int Requested,
    int Sent,
    int Frames,
    long ReadMs,
    long TransferMs,
    bool Completed);
