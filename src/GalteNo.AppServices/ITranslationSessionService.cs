using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Supervises one game's overlay runtime session and reports its states through
/// <see cref="StatusChanged"/>.
/// </summary>
public interface ITranslationSessionService : IAsyncDisposable
{
    /// <summary>
    /// Current session state; StatusChanged fires on every transition.
    /// </summary>
    TranslationSessionStatus Status { get; }

    /// <summary>
    /// Game of the running session; null when no session is active.
    /// </summary>
    int? ActiveContentId { get; }

    /// <summary>
    /// Carries the new status, so handlers need not read Status again.
    /// </summary>
    event EventHandler<TranslationSessionStatus>? StatusChanged;

    /// <summary>Starts an overlay session for the game.</summary>
    Task<Result> StartAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>Stops the active session.</summary>
    Task<Result> StopAsync(CancellationToken cancellationToken = default);
}
