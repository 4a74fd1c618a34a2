using GalteNo.Installer.Engine;

namespace GalteNo.Tests.Installer;

/// <summary>Mode and options from the switches and from the exe's own name. One class, because
/// the exe name is process-wide.</summary>
public sealed class SetupOptionsTests
{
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
        var update = As("GalteNo.Installer.exe", "/apply", "pkg.zip", "/target", "C:\\X", "/S");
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
        Assert.Equal(SetupMode.Uninstall, As("uninstall.exe").Mode);
        Assert.Equal(SetupMode.Update, As("Updater.exe").Mode);
        Assert.Equal(SetupMode.Install, As("Setup.exe").Mode);
    }

    [Fact]
    public void Relaunch_passes_the_arguments_on_quoted_and_waits_for_this_process()
    {
        var options = As("Updater.exe", "/apply", "C:\\Staged Update\\pkg.zip", "/target", "C:\\Lorvedex\\GalteNo", "/wait", "100");

        string arguments = Relaunch.Arguments(options, 4242);

        Assert.Equal("/apply \"C:\\Staged Update\\pkg.zip\" /target C:\\Lorvedex\\GalteNo /wait 100 /from-temp /wait 4242", arguments);
        // Split as the started copy receives it: a quoted run is one argument.
        var split = System.Text.RegularExpressions.Regex.Matches(arguments, "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        var copy = As("Updater.exe", split);
        Assert.True(copy.FromTemp);
        Assert.Equal("4242", copy.Get("wait"));
        Assert.Equal("C:\\Staged Update\\pkg.zip", copy.Get("apply"));
    }
}
