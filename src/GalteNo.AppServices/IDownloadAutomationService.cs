using GalteNo.Domain.Settings;

namespace GalteNo.AppServices;

/// <summary>
/// The download schedule: downloads run inside the allowed window and pause outside it.
/// </summary>
public interface IDownloadAutomationService
{
    Task<DownloadAutomation> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(DownloadAutomation automation, CancellationToken cancellationToken = default);

    /// <summary>The player resumed by hand: the schedule leaves the queue alone until the window changes.</summary>
    void NoteManualResume();

    void Start();

    /// <summary>One pass of the schedule.</summary>
    Task TickAsync(CancellationToken cancellationToken = default);
}
