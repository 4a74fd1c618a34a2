/*
 * Tests RegisteredUninstallerLocator.ClassifyUninstallString, which turns an uninstall entry's
 * name and command into an MSI product code or an Inno Setup-style executable. The theory places
 * unins000.exe in a temp folder as a signed Inno file, a plain file, or not at all. Non-Inno cases
 * must return null.
 */
using GalteNo.Installation;

namespace GalteNo.Tests.Installation;

public sealed class UninstallCommandClassificationTests : IDisposable
{
    private readonly TempFolder _folder = new();

    [Fact]
    public void Msi_product_key_with_msiexec_gives_its_product_code()
    {
        // A braced GUID entry with an MsiExec /X command gives the Msi kind, that GUID as product
        // code and no executable path.
        var result = RegisteredUninstallerLocator.ClassifyUninstallString(
            "{6F2A1B3C-0000-4D5E-9F00-ABCDEF123456}", "MsiExec.exe /X{6F2A1B3C-0000-4D5E-9F00-ABCDEF123456}", "Game");

        Assert.Equal(RegisteredUninstallerKind.Msi, result?.Kind);
        Assert.Equal("{6F2A1B3C-0000-4D5E-9F00-ABCDEF123456}", result?.ProductCode);
        Assert.Null(result?.ExecutablePath);
    }

    /// <summary>{exe} stands for the uninstaller's path; file is "inno" (signed), "plain" (unsigned) or "none".</summary>
    [Theory]
    [InlineData("Game_is1", "\"{exe}\" /SILENT", "inno", true)]
    [InlineData("Game_is1", "{exe} /SILENT /NORESTART", "inno", true)]
    [InlineData("Game_is1", "\"{exe}\"", "plain", false)]
    [InlineData("Game_is1", "\"{exe}\"", "none", false)]
    [InlineData("Game_is1", "{exe} -uninstall", "inno", false)]
    [InlineData("{6F2A1B3C-0000-4D5E-9F00-ABCDEF123456}", "\"{exe}\" /x", "plain", false)]
    public void Executable_counts_only_when_it_exists_and_carries_the_inno_signature(
        string entryName, string command, string file, bool expectedInno)
    {
        var exe = Path.Combine(_folder.Path, "unins000.exe");
        if (file == "inno")
        {
            CraftedFiles.WriteInnoSetupExecutable(exe);
        }
        else if (file == "plain")
        {
            _folder.Write("unins000.exe");
        }

        // The placeholder is swapped for the real path, quoted or bare as the case gives.
        var result = RegisteredUninstallerLocator.ClassifyUninstallString(entryName, command.Replace("{exe}", exe), "Game");

        // The cases expect a result only where the file carries the Inno signature and the command
        // passes /SILENT; a -uninstall switch gives null even for a signed file.
        Assert.Equal(expectedInno, result is not null);
        if (expectedInno)
        {
            Assert.Equal((RegisteredUninstallerKind.InnoSetupStyleExecutable, exe), (result!.Kind, result.ExecutablePath));
        }
    }

    public void Dispose() => _folder.Dispose();
}
