using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class ServiceMembersTests
{
    [Fact]
    public async Task An_imported_font_is_copied_in_recorded_and_not_taken_twice()
    {
        await using var app = await AppHost.StartAsync();
        var fonts = app.Get<IImportedFontService>();
        var file = Path.Combine(app.Folder, "Nazanin.ttf");
        File.WriteAllBytes(file, [0, 1, 0, 0, .. new byte[60]]);

        var imported = await fonts.ImportAsync(file, "نازنین", "B Nazanin", hasPersianGlyphs: true);

        Assert.True(File.Exists(Path.Combine(fonts.FontsFolder, imported.Value.FileName)));
        Assert.Equal("B Nazanin", Assert.Single(await fonts.GetAllAsync()).FamilyName);
        Assert.Equal("Font.Duplicate", (await fonts.ImportAsync(file, "نازنین", "B Nazanin", true)).Error.Code);
        File.WriteAllText(file, "not a font");
        Assert.Equal("Font.NotAFont", (await fonts.ImportAsync(file, "Other", "Other", true)).Error.Code);
    }

    [Fact]
    public async Task An_installed_game_reads_as_playable_on_the_site_and_in_its_details()
    {
        await using var app = await AppHost.StartAsync();
        var exe = Path.Combine(app.Folder, "game.exe");
        File.WriteAllText(exe, string.Empty);
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(42, "Game", app.Folder, exe, app.Folder, "v1.0", "Game [v1.0]", DateTime.UtcNow));

        var web = await app.Get<IGameWebStateService>().GetAsync(42);
        var details = await app.Get<IMyGameDetailsService>().GetAsync(42);

        Assert.Equal(("installed", "v1.0", true, true), (web.State, web.Version, web.CanPlay, web.CanPlayTranslated));
        Assert.Equal((GameBadge.Installed, app.Folder, "v1.0"), (details!.Badge, details.InstallPath, details.Version));
        File.Delete(exe);
        Assert.Equal("missing", (await app.Get<IGameWebStateService>().GetAsync(42)).State);
    }
}
