/*
 * Exercises the storage repositories against a freshly migrated store in each test: the
 * translation cache and its move of legacy rows into per-game files, glossary merge and import,
 * imported fonts, and provider usage. Each test starts its own StorageHost and disposes it at the
 * end. The class joins the storage collection because the host moves the data folder through an
 * environment variable, so no other test may run beside it. Checks go through the repositories,
 * and StorageHost.SqlAsync is used only for a raw insert and a row count beside them.
 */
using GalteNo.Domain.Translation;
using GalteNo.Storage;

namespace GalteNo.Tests.Storage;

[Collection(StorageCollection.Name)]
public sealed class TranslationStoreTests
{
    private static readonly DateTime Start = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a cache line for content 11, translated from eng to fas, whose source text is derived
    /// from the hash. Only the hash, translation, origin and sync time vary, so two lines with the
    /// same hash address the same cached row.
    /// </summary>
    private static CachedTranslation Line(string hash, string translation, TranslationCacheOrigin origin, DateTime? syncedAtUtc = null) =>
        new(11, "eng", "fas", hash, "source " + hash, translation, origin, Start, Start, "google-free", 1, syncedAtUtc);

    private static GlossaryEntry Entry(string term, string translation, int uses = 0) =>
        new(term, translation, GlossaryKind.Name, false, uses, Start);

    [Fact]
    public async Task Translation_cache_keeps_manual_lines_and_never_offers_server_lines_for_upload()
    {
        await using var host = await StorageHost.StartAsync();
        var cache = host.Get<ITranslationCacheRepository>();
        // Seeds one line of each origin; the Local line is already marked as synced.
        await cache.UpsertRangeAsync([
            Line("m", "player", TranslationCacheOrigin.Manual),
            Line("l", "provider", TranslationCacheOrigin.Local, syncedAtUtc: Start),
            Line("s", "server", TranslationCacheOrigin.SyncedFromServer)]);
        // Second pass over the same hashes: the Local write over the Manual line "m" must not
        // replace the player's text, while the changed translation of "l" does replace the old
        // one.
        await cache.UpsertRangeAsync([
            Line("m", "provider again", TranslationCacheOrigin.Local),
            Line("l", "provider changed", TranslationCacheOrigin.Local, syncedAtUtc: Start)]);

        var lines = (await cache.GetForContentAsync(11, 10)).ToDictionary(l => l.TextHash, l => l.Translation);
        Assert.Equal(("player", "provider changed"), (lines["m"], lines["l"]));
        // The changed line is unsynced again; the player's line comes first; the server's never.
        Assert.Equal(["m", "l"], (await cache.GetUnsyncedAsync(11, 10)).Select(l => l.TextHash));
    }

    [Fact]
    public async Task Translation_cache_moves_legacy_rows_into_the_game_file_on_first_open()
    {
        await using var host = await StorageHost.StartAsync();
        // Writes a row straight into the shared CachedTranslations table, with ProviderId and
        // SyncedAtUtc null. This is the legacy row of the test name, and reading content 12
        // through the repository moves it.
        await host.SqlAsync(
            """
            INSERT INTO CachedTranslations (ContentId, SourceLanguage, TargetLanguage, TextHash, SourceText, Translation,
                Origin, CreatedAtUtc, UpdatedAtUtc, ProviderId, UsageCount, SyncedAtUtc)
            VALUES ($id, $from, $to, $hash, $source, $translation, $origin, $at, $at, $none, $usage, $none)
            """,
            ("$id", 12), ("$from", "eng"), ("$to", "fas"), ("$hash", "h"), ("$source", "Hello"),
            ("$translation", "سلام"), ("$origin", 0), ("$at", Start), ("$usage", 3), ("$none", DBNull.Value));

        var line = Assert.Single(await host.Get<ITranslationCacheRepository>().GetForContentAsync(12, 10));

        // The moved row comes back with the same provider id the Line helper uses in place of the
        // stored null, and it keeps its usage count and creation time.
        Assert.Equal(("سلام", "google-free", 3, Start), (line.Translation, line.ProviderId, line.UsageCount, line.CreatedAtUtc));
        // The source row is gone after the move; SQLite's COUNT comes back as a 64-bit integer,
        // hence 0L.
        Assert.Equal(0L, await host.SqlAsync("SELECT COUNT(*) FROM CachedTranslations"));
        // Each game's cache lives in its own file, named by content id, under TranslationCache.
        Assert.True(File.Exists(Path.Combine(host.Folder, "GalteNo", "TranslationCache", "12.db")));
    }

    [Fact]
    public async Task Glossary_import_counts_added_and_updated_and_keeps_rows_unless_taken_as_the_players_own()
    {
        await using var host = await StorageHost.StartAsync();
        var glossary = host.Get<IGameGlossaryRepository>();
        // The player's own entry for Geralt is saved first. The agent merge then adds Novigrad
        // with 4 uses but leaves the player's Geralt translation untouched.
        await glossary.SaveByUserAsync(20, "Geralt", "گرالت", GlossaryKind.Name);
        await glossary.MergeFromAgentAsync(20, [Entry("Geralt", "agent"), Entry("Novigrad", "نویگراد", uses: 4)]);

        // Without asPlayersOwn, lowercase "geralt" matches the player's Geralt and is left alone,
        // so it counts as neither added nor updated. Ciri is new, which gives (1 added, 0
        // updated).
        Assert.Equal((1, 0), await glossary.ImportAsync(20, [Entry("geralt", "گرالت ریویا"), Entry("Ciri", "سیری")], asPlayersOwn: false));
        // Taken as the player's own, Novigrad is overwritten and marked user-edited, which is one
        // update. Ciri arrives with the same translation it already has and counts as neither.
        Assert.Equal((0, 1), await glossary.ImportAsync(20, [Entry("Novigrad", "نوویگراد"), Entry("Ciri", "سیری")], asPlayersOwn: true));

        var list = await glossary.ListAsync(20);
        Assert.Equal(
            [("Novigrad", "نوویگراد", true), ("Geralt", "گرالت", true), ("Ciri", "سیری", false)],
            list.Select(e => (e.Term, e.Translation, e.UserEdited)));
    }

    [Fact]
    public async Task Imported_fonts_list_oldest_first_and_are_removed_by_id()
    {
        await using var host = await StorageHost.StartAsync();
        var fonts = host.Get<IImportedFontRepository>();
        // The newer font is added first, so the oldest-first order has to come from the stored
        // date and not from insertion order.
        var newer = new ImportedFont("b", "B", "Family B", "b.ttf", 200, Start.AddDays(1), false);
        var older = new ImportedFont("a", "A", "Family A", "a.ttf", 100, Start, true);
        await fonts.AddAsync(newer);
        await fonts.AddAsync(older);

        Assert.Equal([older, newer], await fonts.GetAllAsync());
        // A second removal of the same id finds nothing and returns false.
        Assert.Equal((true, false), (await fonts.RemoveAsync("a"), await fonts.RemoveAsync("a")));
        Assert.Null(await fonts.GetAsync("a"));
    }

    [Fact]
    public async Task Provider_usage_adds_up_per_provider_and_month()
    {
        await using var host = await StorageHost.StartAsync();
        var usage = host.Get<IProviderUsageRepository>();
        // Rows for the same provider and month add up field by field: 1+2=3, 100+50=150 and
        // 40+10=50. The April row stays out of the March query.
        await usage.AddAsync("gemini", "2025-03", 1, 100, 40);
        await usage.AddAsync("gemini", "2025-03", 2, 50, 10);
        await usage.AddAsync("gemini", "2025-04", 1, 1, 1);

        Assert.Equal([new ProviderUsage("gemini", "2025-03", 3, 150, 50)], await usage.ForMonthAsync("2025-03"));
    }
}
