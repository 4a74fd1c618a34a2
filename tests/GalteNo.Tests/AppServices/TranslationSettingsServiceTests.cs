/*
 * Checks the translation settings service against seeded repositories. It covers the per-game
 * listings of saved regions, caches and glossaries, the per-game provider choice, and whether
 * saving settings reaches the translator feature at once.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Translation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

/// <summary>
/// Putting the class in the named collection makes xUnit run it one at a time with every other
/// class in that collection.
/// </summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class TranslationSettingsServiceTests
{
    [Fact]
    public async Task A_games_translation_data_is_listed_and_cleared_by_game()
    {
        await using var app = await AppHost.StartAsync();
        // The installed-game row supplies the title that each per-game listing is expected to
        // show.
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(42, "Ada's Town", app.Folder, "game.exe", app.Folder, "v1", "box", DateTime.UtcNow));
        var region = new NormalizedCaptureRegion(0.1, 0.7, 0.8, 0.2);
        await app.Get<IGameTranslationProfileRepository>().UpsertAsync(GameTranslationProfile.CreateDefault(42) with { CaptureRegion = region });
        await app.Get<ITranslationCacheRepository>().UpsertRangeAsync([new CachedTranslation(42, "eng", "fas", "h1", "Hello", "سلام",
            TranslationCacheOrigin.Local, DateTime.UtcNow, DateTime.UtcNow, TranslationProviders.GoogleFreeId, 1)]);
        await app.Get<IGameGlossaryRepository>().SaveByUserAsync(42, "Ada", "آدا", GlossaryKind.Name);
        var service = app.Get<ITranslationSettingsService>();

        var saved = Assert.Single(await service.GetSavedRegionsAsync());
        Assert.Equal((42, "Ada's Town", region), (saved.ContentId, saved.Title, saved.Region));
        // The cache listing reports one entry count per game, here 1 for the single seeded row.
        Assert.Equal(1, Assert.Single(await service.GetCachesAsync()).EntryCount);
        Assert.Equal("Ada's Town", Assert.Single(await service.GetGlossaryGamesAsync()).Title);
        Assert.True((await service.SetGameProviderAsync(42, TranslationProviderKind.Gemini)).IsSuccess);
        Assert.Equal(TranslationProviderKind.Gemini, await service.GetGameProviderAsync(42));

        // Clearing the region and the cache drops the game from those two listings, while its
        // provider choice stays set. The glossary is not cleared here.
        await service.ClearCaptureRegionAsync(42);
        await service.ClearCacheAsync(42);

        Assert.Empty(await service.GetSavedRegionsAsync());
        Assert.Empty(await service.GetCachesAsync());
        Assert.Equal(TranslationProviderKind.Gemini, await service.GetGameProviderAsync(42));
    }

    [Fact]
    public async Task Saving_the_settings_switches_the_translator_at_once()
    {
        await using var app = await AppHost.StartAsync();
        var feature = app.Get<ITranslatorFeature>();
        var service = app.Get<ITranslationSettingsService>();

        // The current settings are read and only two fields changed with a with-expression, so
        // every other value is saved as it was.
        await service.SaveAsync((await service.GetAsync()) with { TranslatorEnabled = false, FontSizePx = 36 });

        // The feature must report disabled as soon as SaveAsync returns, with no restart.
        Assert.False(feature.IsEnabled);
        Assert.Equal(36, (await service.GetAsync()).FontSizePx);
    }
}
