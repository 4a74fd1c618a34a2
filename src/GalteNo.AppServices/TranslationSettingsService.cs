using System.Runtime.Versioning;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The translator's settings and each game's stored translation data: capture regions, provider
/// override, cache and glossary.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TranslationSettingsService(
    ITranslationSettingsRepository settings,
    IGameTranslationProfileRepository profiles,
    ITranslationCacheRepository cache,
    IGameGlossaryRepository glossary,
    IInstalledGameRepository installed,
    IContentCacheRepository catalogue,
    TranslationCacheSync cacheSync,
    ITranslatorFeature feature) : ITranslationSettingsService
{
    public Task<TranslationSettings> GetAsync(CancellationToken cancellationToken = default) =>
        settings.GetAsync(cancellationToken);

    public async Task<Result> SaveAsync(TranslationSettings value, CancellationToken cancellationToken = default)
    {
        await settings.SaveAsync(value, cancellationToken).ConfigureAwait(false);
        // The tab and the toolbar follow the switch at once, without a restart.
        (feature as TranslatorFeature)?.Update(value.TranslatorEnabled);
        return Result.Success();
    }

    public async Task<IReadOnlyList<SavedCaptureRegion>> GetSavedRegionsAsync(CancellationToken cancellationToken = default)
    {
        var titles = await TitlesAsync(cancellationToken).ConfigureAwait(false);
        return (await profiles.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(p => p.CaptureRegion is not null || p.Areas is not null)
            .Select(p => new SavedCaptureRegion(
                p.ContentId, TitleOf(titles, p.ContentId), p.CaptureRegion ?? p.Areas!.Bounding, p.LastConfiguredAtUtc, p.Areas))
            .ToList();
    }

    public async Task<Result> ClearCaptureRegionAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (profile is not null)
        {
            // The per-area overrides belong to the areas, so they go with them.
            await profiles.UpsertAsync(profile with { CaptureRegion = null, Areas = null, Profiles = null }, cancellationToken)
                .ConfigureAwait(false);
        }

        return Result.Success();
    }

    public async Task<IReadOnlyList<GameCacheInfo>> GetCachesAsync(CancellationToken cancellationToken = default)
    {
        var titles = await TitlesAsync(cancellationToken).ConfigureAwait(false);
        return (await cache.ListAsync(cancellationToken).ConfigureAwait(false))
            .Select(s => new GameCacheInfo(s.ContentId, TitleOf(titles, s.ContentId), s.EntryCount, s.SizeBytes, s.LastUpdatedUtc))
            .ToList();
    }

    public async Task<TranslationProviderKind?> GetGameProviderAsync(int contentId, CancellationToken cancellationToken = default) =>
        (await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false))?.ProviderOverride;

    public async Task<Result> SetGameProviderAsync(
        int contentId, TranslationProviderKind? provider, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false)
                      ?? GameTranslationProfile.CreateDefault(contentId);
        // A null provider stores no per-game override; a missing profile is created first.
        await profiles.UpsertAsync(profile with { ProviderOverride = provider }, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> ClearCacheAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // Flushes still being written would otherwise land in the rows just deleted.
        await cacheSync.DrainAsync().ConfigureAwait(false);
        await cache.DeleteForContentAsync(contentId, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> ClearAllCachesAsync(CancellationToken cancellationToken = default)
    {
        // Drained first for the same reason as the single-game clear.
        await cacheSync.DrainAsync().ConfigureAwait(false);
        await cache.DeleteAllAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<IReadOnlyList<GameGlossaryInfo>> GetGlossaryGamesAsync(CancellationToken cancellationToken = default)
    {
        var titles = await TitlesAsync(cancellationToken).ConfigureAwait(false);
        return (await glossary.CountsAsync(cancellationToken).ConfigureAwait(false))
            .Where(c => c.Value > 0)
            .Select(c => new GameGlossaryInfo(c.Key, TitleOf(titles, c.Key), c.Value))
            .ToList();
    }

    /// <summary>
    /// Translates one short line through the agent with the given settings, so a key, model or
    /// endpoint is checked without starting a game. The result carries the translation.
    /// </summary>
    public async Task<Result<string>> TestProviderAsync(TranslationSettings value, CancellationToken cancellationToken = default)
    {
        // The active provider's key, model and endpoint are the top-level fields.
        var model = new ProviderChoice(value.Provider, value.ApiKey!, value.ProviderModel!, value.ProviderBaseUrl!);
        // Each Prepend goes in front, so the line is "--translate", then "Hello, traveller.", then
        // the provider arguments; the key goes in an environment variable instead of the argument
        // list.
        var ran = await AgentCommand.RunAsync(
            AgentCommand.ProviderArguments(model).Prepend("Hello, traveller.").Prepend("--translate"),
            new Dictionary<string, string?> { [AgentCommand.ApiKeyVariable] = model.ApiKey },
            cancellationToken).ConfigureAwait(false);
        if (ran.IsFailure)
            return Result.Failure<string>(ran.Error);

        // Success needs both exit code 0 and a "result" line; anything else is turned into an
        // error from the run's output.
        return ran.Value.ExitCode == 0 && AgentCommand.ValueOf(ran.Value.Lines, "result") is { } translated
            ? Result.Success(translated)
            : Result.Failure<string>(AgentCommand.ErrorOf(ran.Value));
    }

    /// <summary>Installed titles first, then the catalogue's, for games no longer installed.</summary>
    private async Task<Dictionary<int, string>> TitlesAsync(CancellationToken cancellationToken)
    {
        var titles = new Dictionary<int, string>();
        // The Persian catalogue title is preferred over the plain one.
        foreach (var summary in await catalogue.GetAllAsync(cancellationToken).ConfigureAwait(false))
            titles[summary.Id] = summary.PersianTitle ?? summary.Title;
        // Written second, so the installed title replaces the catalogue's for the same id.
        foreach (var game in await installed.GetAllAsync(cancellationToken).ConfigureAwait(false))
            titles[game.ContentId] = game.ContentTitle;
        return titles;
    }

    private static string TitleOf(Dictionary<int, string> titles, int contentId) =>
        titles.TryGetValue(contentId, out var title) ? title : "#" + contentId;
}
