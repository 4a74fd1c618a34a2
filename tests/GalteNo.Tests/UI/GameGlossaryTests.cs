/*
 * Drives the per-game glossary view model against the real glossary service of a started AppHost.
 * One test adds and edits a term, saves it, and exports it to a file that another game imports;
 * the other refuses a term that is too long. Each test uses a fresh host, so game ids 10 and 11
 * start empty.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Translation;
using GalteNo.Tests.AppServices;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

[Collection(Storage.StorageCollection.Name)]
public sealed class GameGlossaryTests
{
    [Fact]
    public async Task Added_and_edited_terms_are_saved_and_carried_to_another_game_by_file()
    {
        await using var app = await AppHost.StartAsync();
        var service = app.Get<IGameGlossaryService>();
        var glossary = new GameGlossaryViewModel(service, 10, "Frieren");
        await glossary.LoadAsync();
        Assert.True(glossary.IsEmpty);

        glossary.NewTerm = "Frieren";
        glossary.NewTranslation = "فریرن";
        await glossary.AddCommand.ExecuteAsync(null);
        var row = Assert.Single(glossary.Rows);
        // A term added from the form gets the Name kind.
        Assert.Equal(GlossaryKind.Name, row.Kind);

        // Editing the row marks it dirty until FlushAsync writes it through the service.
        row.Translation = "فریـرن";
        Assert.True(row.IsDirty);
        await glossary.FlushAsync(automatic: false);
        Assert.False(row.IsDirty);
        Assert.Equal("فریـرن", Assert.Single(await service.ListAsync(10)).Translation);

        var file = Path.Combine(app.Folder, "glossary.json");
        await glossary.ExportToAsync(file);
        // A second game id imports the exported file and gets the edited translation.
        var other = new GameGlossaryViewModel(service, 11, "Frieren 2");
        await other.ImportFromAsync(file);
        Assert.Equal("فریـرن", Assert.Single(other.Rows).Translation);
    }

    [Fact]
    public async Task A_refused_term_keeps_the_form_and_says_why()
    {
        await using var app = await AppHost.StartAsync();
        var glossary = new GameGlossaryViewModel(app.Get<IGameGlossaryService>(), 10, "Frieren");
        // This term is one character over the limit that the status message states.
        glossary.NewTerm = new string('x', 61);
        glossary.NewTranslation = "ترجمه";

        await glossary.AddCommand.ExecuteAsync(null);

        Assert.Empty(glossary.Rows);
        // After the refusal, the form keeps the rejected input so it can be corrected.
        Assert.Equal(new string('x', 61), glossary.NewTerm);
        Assert.Equal("عبارت باید بین ۱ تا ۶۰ نویسه و تک\u200Cخطی باشد.", glossary.StatusMessage);
    }
}
