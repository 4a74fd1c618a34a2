using Microsoft.Extensions.Logging;
using GalteNo.Installation.Translation;
using GalteNo.Storage;
using GalteNo.TranslationIpc;

namespace GalteNo.AppServices;
 
public sealed class ProviderUsageService : IProviderUsageService, IDisposable
{
    private readonly ITranslationAgentController _agent;
    private readonly IProviderUsageRepository _repository;
    private readonly ILogger<ProviderUsageService> _logger;

    // Written in from a callback on whichever thread the agent's process delivers its IPC on.
    // Every batch is chained onto the previous one, so batches are stored one after another.
    private Task _tail = Task.CompletedTask;
    private readonly object _gate = new();

    public ProviderUsageService(
        ITranslationAgentController agent,
        IProviderUsageRepository repository,
        ILogger<ProviderUsageService> logger)
    {
        _agent = agent;
        _repository = repository;
        _logger = logger;
        // Subscribed for the lifetime of the service; Dispose unsubscribes so the agent does not
        // keep it alive or call into it afterwards.
        _agent.UsageReported += OnReported;
    }

    // "2026-07", in the invariant culture.
    private static string Month(DateTime utc) => utc.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    public Task<IReadOnlyList<ProviderUsage>> ThisMonthAsync(CancellationToken cancellationToken = default) =>
        _repository.ForMonthAsync(Month(DateTime.UtcNow), cancellationToken);

    private void OnReported(object? sender, IReadOnlyList<ProviderUsageDto> usage)
    {
        // The storing runs on the thread pool, after any batch still being stored.
        var month = Month(DateTime.UtcNow);
        // The lock makes reading and replacing the tail atomic, so two batches arriving together
        // cannot both chain onto the same predecessor and run at once.
        lock (_gate)
            _tail = _tail.ContinueWith(_ => PersistAsync(month, usage), TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Never throws, so the chain of batches keeps going after a failed one.
    /// </summary>
    private async Task PersistAsync(string month, IReadOnlyList<ProviderUsageDto> usage)
    {
        try
        {
            // An entry with no requests and no tokens has nothing to report.
            foreach (var u in usage.Where(u => u.Requests > 0 || u.Tokens > 0))
                await _repository.AddAsync(u.Provider, month, u.Requests, u.Tokens, u.Characters).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A failed save loses one batch's figures, not the ability to store the next.
            _logger.LogWarning(error, "Could not store the usage of the translation services");
        }
    }

    public void Dispose() => _agent.UsageReported -= OnReported;
}
