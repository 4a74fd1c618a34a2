using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.Installation.Translation;

/// <summary>
/// Async-disposable, so dispose it with await using or DisposeAsync.
/// </summary>
public interface ITranslationAgentController : IAsyncDisposable
{
    event EventHandler<TranslationAgentState>? StateChanged;

    /// <summary>
    /// Raised with the chosen region once the user finishes drawing it.
    /// </summary>
    event EventHandler<CaptureAreas>? RegionSelected;

    /// <summary>
    /// Raised with the per-area reading and translation overrides when the user finishes
    /// drawing them.
    /// </summary>
    event EventHandler<AreaProfiles>? AreaProfilesSelected;

    /// <summary>
    /// Raised when the user saves the appearance settings.
    /// </summary>
    event EventHandler<AppearanceSnapshot>? AppearanceSaved;

    /// <summary>
    /// A batch of cache entries is ready for the Client to merge into its local cache.
    /// </summary>
    event EventHandler<CacheBatch>? CacheFlushed;

    /// <summary>
    /// Glossary entries, batched the same as <see cref="CacheFlushed"/>.
    /// </summary>
    event EventHandler<GlossaryBatch>? GlossaryFlushed;

    /// <summary>
    /// Per-provider usage counters reported by the Agent.
    /// </summary>
    event EventHandler<IReadOnlyList<ProviderUsageDto>>? UsageReported;

    /// <summary>
    /// Sends a batch of cache entries to the Agent to warm up its cache.
    /// </summary>
    Task<Result> WarmUpCacheAsync(CacheBatch batch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a batch of glossary entries to the Agent to warm up its glossary.
    /// </summary>
    Task<Result> WarmUpGlossaryAsync(GlossaryBatch batch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the notice the Agent uses for the current session.
    /// </summary>
    Task<Result> SetNoticeAsync(string notice, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the style brief describing how translations should read for the current session.
    /// </summary>
    Task<Result> SetStyleBriefAsync(string brief, CancellationToken cancellationToken = default);

    TranslationAgentState State { get; }

    /// <summary>
    /// State and IsRunning are synchronous reads. GetStateAsync is the asynchronous query that
    /// returns a Result.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Raised whenever the launched Agent process ends.
    /// </summary>
    event EventHandler<TranslationAgentStoppedEventArgs>? Stopped;

    /// <summary>
    /// Only contentId and settings are required. The other arguments default to null.
    /// </summary>
    Task<Result> StartAsync(
        int contentId,
        TranslationSettings settings,
        CaptureAreas? captureAreas = null,
        TranslationOverlayFont? overlayFont = null,
        AreaProfiles? areaProfiles = null,
        string? styleBrief = null,
        CancellationToken cancellationToken = default);

    Task<Result> BeginCaptureAsync(int? gameProcessId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a Result. Stopped is still raised whenever the Agent process ends, including after
    /// this call.
    /// </summary>
    Task<Result> StopAsync(CancellationToken cancellationToken = default);

    Task<Result<TranslationAgentState>> GetStateAsync(CancellationToken cancellationToken = default);
}
