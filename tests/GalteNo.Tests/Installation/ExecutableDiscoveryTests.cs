/*
 * Tests IExecutableDiscoveryService on temp folders of stub files. It checks which executable is
 * auto-selected for a game title, the order of the candidate list, and that uninstallers, crash
 * handlers and redistributable setups are left out. The cases expect a selection only for a close
 * name match or a lone executable, and a failure for a folder that does not exist.
 */
using GalteNo.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Installation;

public sealed class ExecutableDiscoveryTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services = InstallationServices.Build();

    private IExecutableDiscoveryService Discovery => _services.GetRequiredService<IExecutableDiscoveryService>();

    [Fact]
    public async Task Selects_the_game_over_its_tools_and_leaves_out_setup_files()
    {
        var game = _folder.Write("Hollow_Knight.exe");
        _folder.Write("unins000.exe");
        _folder.Write("UnityCrashHandler64.exe");
        _folder.Write("_Redist/vc_redist.x64.exe");
        _folder.Write("_Redist/DXSETUP.exe");
        var editor = _folder.Write("Tools/Editor.exe");
        var nested = _folder.Write("Bin/Win64/HollowKnight.exe");
        _folder.Write("readme.txt");

        // A display title and a shorter alternate title are both passed to the search.
        var result = await Discovery.DiscoverAsync(_folder.Path, "Hollow Knight: Voidheart Edition", "Hollow Knight");

        Assert.True(result.IsSuccess);
        Assert.Equal(game, result.Value.AutoSelected?.ExecutablePath);
        Assert.Equal(ExecutableDiscoverySource.FolderScan, result.Value.AutoSelected?.Source);
        // Expected order: the top-level name match, then the nested one, then the unrelated
        // Tools/Editor.exe. unins000, UnityCrashHandler64 and the _Redist setups must not appear
        // at all.
        Assert.Equal([game, nested, editor], result.Value.Candidates.Select(c => c.ExecutablePath));
    }

    [Theory]
    [InlineData("Launcher.exe|Tools/Config.exe", null)]
    [InlineData("Bin/xyz.exe", "Bin/xyz.exe")]
    [InlineData("setup.exe|unins000.exe", null)]
    public async Task Picks_only_a_confident_match_or_the_lone_executable(string layout, string? expected)
    {
        // Each layout lists '|'-separated relative paths. Two unrelated executables give no
        // selection, a single odd-named one is selected, and a setup plus an uninstaller give
        // none.
        foreach (var path in layout.Split('|'))
        {
            _folder.Write(path);
        }

        var result = await Discovery.DiscoverAsync(_folder.Path, "Hollow Knight");

        Assert.True(result.IsSuccess);
        // Expected paths are relative, so they are joined to the temp folder before comparing.
        Assert.Equal(expected is null ? null : Path.Combine(_folder.Path, expected), result.Value.AutoSelected?.ExecutablePath);
    }

    [Fact]
    public async Task Missing_install_folder_fails()
    {
        // A subfolder that was never created.
        var result = await Discovery.DiscoverAsync(Path.Combine(_folder.Path, "gone"), "Hollow Knight");

        Assert.True(result.IsFailure);
    }

    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }
}
