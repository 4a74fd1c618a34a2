using System;
using System.Threading;
using System.Threading.Tasks;
using GalteNo.Common.Results;
using GalteNo.Domain.Settings;
using GalteNo.Download;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly IDownloadEngine _downloadEngine;

    public SettingsService(ISettingsRepository repository, IDownloadEngine downloadEngine)
    {
        _repository = repository;
        _downloadEngine = downloadEngine;
    }

    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _repository.GetAsync(cancellationToken).ConfigureAwait(false);
        settings = Normalize(settings);
        // The folders are created only when the settings point under the Lorvedex Apps root; custom
        // folders elsewhere are left alone.
        if (LorvedexAppsLayout.IsUnderRoot(settings.DownloadFolder) ||
            LorvedexAppsLayout.IsUnderRoot(settings.InstallFolder))
        {
            LorvedexAppsLayout.EnsureCreated();
        }

        return settings;
    }

    /// <summary>
    /// Stores the settings, then hands the queue's limits to the download engine so they apply to
    /// the downloads already running.
    /// </summary>
    public async Task<Result> SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await _repository.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        var ready = await _downloadEngine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        return ready.IsFailure
            ? ready
            : await _downloadEngine.UpdateGlobalOptionsAsync(settings.ConcurrentDownloads, settings.SpeedLimitKbps, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// A download folder still at the legacy default with no install folder of its own
    /// switches to the Lorvedex Apps layout. Customized settings carry over unchanged.
    /// </summary>
    internal static AppSettings Normalize(AppSettings settings)
    {
        // An explicit install folder counts as a customization even when the download folder is
        // still the legacy default, and then nothing changes.
        if (!LorvedexAppsLayout.IsLegacyDefault(settings.DownloadFolder) || settings.InstallFolder is not null)
        {
            return settings;
        }

        // Only the two folder fields change; every other setting is copied through by the record's
        // with-expression.
        return settings with
        {
            DownloadFolder = LorvedexAppsLayout.DownloadsFolder,
            InstallFolder = LorvedexAppsLayout.CommonFolder,
        };
    }
}
