using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>Local-only details for the My Games detail dialog: playtime, update info, size, upload state, editorial text. Never does a network fetch except refreshing editorial.</summary>
public interface IMyGameDetailsService
{
    /// <summary>
    /// Builds details from local stores only.
    /// </summary>
    Task<LocalGameDetails?> GetAsync(int contentId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The only network call here; returns the fresh editorial text for one game.
    /// </summary>
    Task<GameEditorial?> RefreshEditorialAsync(int contentId, CancellationToken cancellationToken = default);
}
