/*
 * Completes first-run setup: a positive publisher id is saved first, and only then is first run
 * marked completed, so if saving the id throws, first run stays unmarked. Configuration status
 * comes from options, not from storage.
 */
using Microsoft.Extensions.Options;
using GalteNo.Common.Configuration;
using GalteNo.Common.Results;
using GalteNo.Infrastructure.PublisherConfig;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class FirstRunService : IFirstRunService
{
    private readonly LorvedexOptions _options;
    private readonly IPublisherConfigStore _publisherConfigStore;
    private readonly IAppConfigRepository _appConfigRepository;

    public FirstRunService(
        IOptions<LorvedexOptions> options,
        IPublisherConfigStore publisherConfigStore,
        IAppConfigRepository appConfigRepository)
    {
        _options = options.Value;
        _publisherConfigStore = publisherConfigStore;
        _appConfigRepository = appConfigRepository;
    }

    /// <summary>
    /// Reads the options value captured in the constructor, so saving a publisher id here does not
    /// change it.
    /// </summary>
    public bool IsConfigured => _options.IsConfigured;

    public async Task<Result> CompleteFirstRunAsync(int publisherId, CancellationToken cancellationToken = default)
    {
        // Zero or negative ids return a failure before anything is written.
        if (publisherId <= 0)
        {
            return Result.Failure(new Error("FirstRun.InvalidPublisherId", "شناسه\u200Cی ناشر نامعتبر است."));
        }

        await _publisherConfigStore.SavePublisherIdAsync(publisherId, cancellationToken).ConfigureAwait(false);
        await _appConfigRepository.MarkFirstRunCompletedAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }
}
