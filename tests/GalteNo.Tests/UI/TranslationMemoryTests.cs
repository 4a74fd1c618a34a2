/*
 * Checks that the translation memory view model saves a pending row edit before it reloads, so the
 * reload shows the edit.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Translation;
using GalteNo.Storage;
using GalteNo.Tests.AppServices;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

[Collection(Storage.StorageCollection.Name)]
public sealed class TranslationMemoryTests
{
    [Fact]
    public async Task An_unsaved_edit_is_saved_before_the_list_reloads()
    {
        await using var app = await AppHost.StartAsync();
        await app.Get<ITranslationCacheRepository>().UpsertRangeAsync([new CachedTranslation(42, "eng", "fas", "h1", "Hello", "سلام",
            TranslationCacheOrigin.Local, DateTime.UtcNow, DateTime.UtcNow, TranslationProviders.GoogleFreeId, 1)]);
        var memory = new TranslationMemoryViewModel(app.Get<ITranslationMemoryService>(), 42);
        await memory.LoadAsync();

        // Setting Translation makes the row dirty. The second LoadAsync has to write it first,
        // after which the reloaded row holds the new text and is clean.
        Assert.Single(memory.Rows).Translation = "درود";
        await memory.LoadAsync();

        var row = Assert.Single(memory.Rows);
        Assert.Equal(("درود", false), (row.Translation, row.IsDirty));
    }
}
