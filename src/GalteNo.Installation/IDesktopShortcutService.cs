using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.Installation;

public interface IDesktopShortcutService
{
    Task<Result> CreateOrUpdateAsync(
        InstalledGame game,
        bool desktop,
        bool startMenu,
        CancellationToken cancellationToken = default);

    int Remove(InstalledGame game);
}
