/*
 * Checks how SetupOptions turns command-line switches and the running exe's file name into a mode,
 * a target folder and flags, and how Relaunch starts a copy of the program. The helper As points
 * SystemIntegration.SelfPath at a temp path with the wanted name, builds the options and then
 * restores the path, so each test sees its own name without leaking it to the next. The relaunch
 * test installs a shell script as the "exe", lets Relaunch start it, and parses the arguments the
 * script recorded back through SetupOptions, so quoting is checked end to end.
 */
using GalteNo.Installer.Engine;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.Installer;

/// <summary>Mode and options from the switches and from the exe's own name. One class, and one
/// collection with the setup engine's test, because the exe name is process-wide.</summary>
[Collection(nameof(SystemIntegration))]
public sealed class SetupOptionsTests
{
    /// <summary>
    /// Builds options as if the process ran from a file named exeName; the finally block restores
    /// the previous SelfPath even if the constructor throws, since other tests in the collection
    /// read the same static.
    /// </summary>
    private static SetupOptions As(string exeName, params string[] args)
    {
        var self = SystemIntegration.SelfPath;
        SystemIntegration.SelfPath = Path.Combine(Path.GetTempPath(), exeName);
        try
        {
            return new SetupOptions(args);
        }
        finally
        {
            SystemIntegration.SelfPath = self;
        }
    }

    [Fact]
    public void Switches_give_the_install_options()
    {
        // The leading stray argument is not a switch and must be ignored, and the quoted /D= value
        // loses its quotes; per the asserts it is what Folder holds, even though a later /target
        // names another folder.
        var options = As("GalteNo.Installer.exe", "stray", "/s", "/D=\"C:\\My Games\"", "/target", "C:\\Other", "/noshortcuts");

        Assert.Equal(SetupMode.Install, options.Mode);
        Assert.True(options.Silent);
        Assert.True(options.NoShortcuts);
        Assert.False(options.NoLaunch);
        Assert.Equal("C:\\My Games", options.Folder);
    }

    [Fact]
    public void Apply_switch_selects_update_and_uninstall_wins_over_it()
    {
        // Upper-case /S still sets Silent, as lower-case /s does in the test above.
        var update = As("GalteNo.Installer.exe", "/apply", "pkg.zip", "/target", "C:\\X", "/S");
        // Both /uninstall and /apply are given; the assert below expects Uninstall, so it takes
        // precedence despite the package argument.
        var uninstall = As("GalteNo.Installer.exe", "/uninstall", "/apply", "pkg.zip");

        Assert.Equal(SetupMode.Update, update.Mode);
        Assert.Equal("pkg.zip", update.Get("apply"));
        Assert.Equal("C:\\X", update.Folder);
        Assert.True(update.Silent);
        Assert.Equal(SetupMode.Uninstall, uninstall.Mode);
    }

    [Fact]
    public void Exe_name_selects_the_mode_without_switches()
    {
        // With no switches the file name alone decides, and a name that is neither an uninstaller
        // nor an updater falls back to Install.
        Assert.Equal(SetupMode.Uninstall, As("uninstall.exe").Mode);
        Assert.Equal(SetupMode.Update, As("Updater.exe").Mode);
        Assert.Equal(SetupMode.Install, As("Setup.exe").Mode);
    }

    [Fact]
    public void Relaunch_starts_a_temp_copy_with_the_arguments_quoted_and_waiting_for_this_process()
    {
        using var folder = new TempFolder();
        string installed = Path.Combine(folder.Path, "GalteNo");
        string received = Path.Combine(folder.Path, "received.txt");
        // The "exe" is a script that writes the arguments it was started with, one a line, and
        // removes its temp folder.
        string self = folder.Write(Path.Combine("GalteNo", "Updater.exe"), System.Text.Encoding.ASCII.GetBytes(
            $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{received}.part'\nrm -rf \"$(dirname \"$0\")\"\nmv '{received}.part' '{received}'\n"));
        // The script has to be executable for the start to run it; this call exists only for Unix
        // file modes, so the test needs a Unix host.
        File.SetUnixFileMode(self, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var options = As("Updater.exe", "/apply", "C:\\Staged Update\\pkg.zip", "/target", "C:\\Lorvedex\\GalteNo");
        var previous = SystemIntegration.SelfPath;
        // Relaunch starts from whatever SelfPath names, so it points at the script for the two
        // calls and is restored afterwards.
        SystemIntegration.SelfPath = self;
        try
        {
            Assert.True(Relaunch.FromTemp(options, installed));
            // Options that already carry /from-temp must not relaunch again, which keeps a copy
            // from starting further copies.
            Assert.False(Relaunch.FromTemp(As("Updater.exe", "/from-temp"), installed));
        }
        finally
        {
            SystemIntegration.SelfPath = previous;
        }

        // The script writes a .part file and renames it last, so once received exists its content
        // is complete; if ten seconds pass first, the read below fails.
        SpinWait.SpinUntil(() => File.Exists(received), TimeSpan.FromSeconds(10));
        var copy = As("Updater.exe", File.ReadAllLines(received));
        Assert.True(copy.FromTemp);
        // The copy is told to wait for this test process, named by its process id.
        Assert.Equal(Environment.ProcessId.ToString(), copy.Get("wait"));
        Assert.Equal("C:\\Staged Update\\pkg.zip", copy.Get("apply"));
        Assert.Equal("C:\\Lorvedex\\GalteNo", copy.Folder);
    }
}
