namespace GalteNo.AppServices;

/// <summary>
/// What needs the player's attention, with the items they dismissed left out.
/// </summary>
public interface IAttentionCenterService
{
    IReadOnlyList<AttentionEntry> Entries { get; }

    event EventHandler? Changed;

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task DismissAsync(string key);

    Task DismissAllAsync();
}
