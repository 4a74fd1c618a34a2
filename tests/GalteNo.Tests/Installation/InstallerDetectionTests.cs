/*
 * Tests IInstallerDetectionService on laid-out folders. It checks which file is picked as the
 * installer and its framework type: Inno Setup from the version-info signature, MSI, or generic
 * exe. Folders with only a game or redistributables must give no candidate. A generic installer
 * given to IInstallerEngine must be refused with Installer.UnknownFramework.
 */
using GalteNo.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Installation;

public sealed class InstallerDetectionTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services = InstallationServices.Build();

    /// <summary>
    /// Files are laid out by relative path; a name ending in "!inno" is written as an executable
    /// carrying Inno Setup's signature (the marker is dropped from the name).
    /// </summary>
    [Theory]
    [InlineData("setup.exe!inno|data1.bin", "setup.exe", InstallerFrameworkType.InnoSetup)]
    [InlineData("setup.exe|game.msi", "game.msi", InstallerFrameworkType.Msi)]
    [InlineData("Setup.exe|autorun.inf", "Setup.exe", InstallerFrameworkType.GenericExe)]
    [InlineData("game.exe|Installer/any.exe!inno", "Installer/any.exe", InstallerFrameworkType.InnoSetup)]
    [InlineData("install.exe|Deep/setup.exe!inno", "install.exe", InstallerFrameworkType.GenericExe)]
    public async Task Picks_the_installer_and_its_framework(string layout, string expectedPath, InstallerFrameworkType expectedType)
    {
        // The cases expect an .msi over a setup.exe, and a signed Inno executable in a subfolder
        // over a top-level game.exe. They also expect a top-level install.exe, typed generic, over
        // a signed setup deeper down.
        Lay(layout);

        var result = await _services.GetRequiredService<IInstallerDetectionService>().DetectAsync(_folder.Path);

        Assert.True(result.IsSuccess);
        // Expected paths are relative to the temp folder.
        Assert.Equal(Path.Combine(_folder.Path, expectedPath), result.Value.ExecutablePath);
        Assert.Equal(expectedType, result.Value.FrameworkType);
    }

    [Theory]
    [InlineData("game.exe|readme.txt")]
    [InlineData("vc_redist.x64.exe|Redist/DXSETUP.exe|data.bin")]
    public async Task Folder_without_an_installer_gives_no_candidate(string layout)
    {
        Lay(layout);

        var result = await _services.GetRequiredService<IInstallerDetectionService>().DetectAsync(_folder.Path);

        Assert.True(result.IsSuccess);
        // Success with a null value means the scan ran and found no installer, which differs from
        // a failure.
        Assert.Null(result.Value);
    }

    [Fact]
    public async Task A_generic_installer_is_left_to_a_manual_install_and_not_run()
    {
        var setup = _folder.Write("setup.exe");

        // The candidate is built directly, so only the engine's handling of GenericExe is
        // exercised.
        var result = await _services.GetRequiredService<IInstallerEngine>().InstallAsync(
            new InstallerCandidate(setup, InstallerFrameworkType.GenericExe, null), _folder.Path, _folder.Path, null);

        Assert.Equal("Installer.UnknownFramework", result.Error.Code);
    }

    /// <summary>
    /// Writes each '|'-separated entry. An entry ending in "!inno" loses those five characters and
    /// is written as a crafted Inno Setup executable; the others get TempFolder's default content.
    /// </summary>
    private void Lay(string layout)
    {
        foreach (var entry in layout.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            if (entry.EndsWith("!inno", StringComparison.Ordinal))
            {
                CraftedFiles.WriteInnoSetupExecutable(Path.Combine(_folder.Path, entry[..^5]));
            }
            else
            {
                _folder.Write(entry);
            }
        }
    }

    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }
}
