/*
 * Lets callers preview an uninstall before running it. deleteDownloadFiles chooses whether the
 * download files are removed as well.
 */
using GalteNo.Common.Results;

namespace GalteNo.AppServices;

public interface IUninstallService
{
    Task<UninstallPreview> PreviewAsync(int contentId, CancellationToken cancellationToken = default);

    Task<Result> UninstallGameAsync(int contentId, bool deleteDownloadFiles, CancellationToken cancellationToken = default);
}
