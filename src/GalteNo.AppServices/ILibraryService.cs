/*
 * Lists the library's items and launches a game by its content id.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Playtime;

namespace GalteNo.AppServices;

public interface ILibraryService
{
    Task<IReadOnlyList<LibraryItem>> GetLibraryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// On success the Result carries an int. Callers that omit source are recorded as launching
    /// from the library button.
    /// </summary>
    Task<Result<int>> PlayAsync(
        int contentId,
        PlayLaunchSource source = PlayLaunchSource.LibraryButton,
        CancellationToken cancellationToken = default);
}
