/*
 * Exercises UpdateEngine.Apply against packages that LauncherDelta.Create makes from two throwaway
 * build folders. Each test instance gets its own TempFolder with an installed target built from
 * Old plus an Uninstall.exe that no package contains. Package writes the from and to builds into
 * fresh GUID-named folders beside it and zips the result. Apply returns null on success and a
 * failure text otherwise. The tests then read the target to see what changed and what survived,
 * and check the .update and .previous sibling folders.
 */
using System.Text;
using GalteNo.AppServices;
using GalteNo.Installer.Engine;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.Installer;

/// <summary>Update packages written by the launcher's release side, applied to an install folder.</summary>
public sealed class UpdateEngineTests : IDisposable
{
    /// <summary>
    /// Dispose removes this one folder, which holds the install, every build and every package
    /// together.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly string _target;

    public UpdateEngineTests()
    {
        _target = Build("GalteNo", Old);
        File.WriteAllText(Path.Combine(_target, "Uninstall.exe"), "uninstaller");
    }

    /// <summary>
    /// Writes each relative path with its text as UTF-8 under name and returns that folder's full
    /// path; CreateDirectory also covers an empty file map, where nothing was written.
    /// </summary>
    private string Build(string name, IReadOnlyDictionary<string, string> files)
    {
        foreach (var (path, text) in files)
        {
            _folder.Write(Path.Combine(name, path), Encoding.UTF8.GetBytes(text));
        }

        return Directory.CreateDirectory(Path.Combine(_folder.Path, name)).FullName;
    }

    /// <summary>The package from the <paramref name="old"/> build to <paramref name="build"/>, as
    /// <see cref="LauncherDelta.Create"/> writes it.</summary>
    private string Package(string from, IReadOnlyDictionary<string, string> old, IReadOnlyDictionary<string, string> build)
    {
        string path = Path.Combine(_folder.Path, Guid.NewGuid().ToString("N") + ".zip");
        // The from version is the installed version a delta expects, and Apply checks it against
        // its installed argument, as the base-version test shows.
        LauncherDelta.Create(Build(Guid.NewGuid().ToString("N"), old), Build(Guid.NewGuid().ToString("N"), build), path, from, "2.0.0");
        return path;
    }

    /// <summary>
    /// Progress reports are discarded, and installed is the version the engine takes to be already
    /// present.
    /// </summary>
    private string? Apply(string package, string installed, out string version) =>
        UpdateEngine.Apply(package, _target, installed, new SyncProgress<Tuple<double, string>>(_ => { }), out version);

    private string Read(string path) => File.ReadAllText(Path.Combine(_target, path));

    /// <summary>
    /// A new dictionary is built on each read, so a test may edit its copy without affecting other
    /// tests.
    /// </summary>
    private static Dictionary<string, string> Old => new() { ["GalteNo.exe"] = "1.0.0", ["Keep.dll"] = "same", ["Gone.dll"] = "old" };

    private static Dictionary<string, string> Delta => new() { ["GalteNo.exe"] = "2.0.0", ["Keep.dll"] = "same", ["Agent/a.exe"] = "agent" };

    [Fact]
    public void Full_package_replaces_the_program_and_keeps_the_uninstaller()
    {
        var build = new Dictionary<string, string> { ["GalteNo.exe"] = "2.0.0", ["Agent/a.exe"] = "agent" };

        // Against an empty old build every file is new: Keep.dll, which is absent from build, is
        // expected gone, while Uninstall.exe survives and the replaced program is kept in a
        // .previous folder.
        Assert.Null(Apply(Package("", new Dictionary<string, string>(), build), "1.0.0", out var version));

        Assert.Equal("2.0.0", version);
        Assert.Equal("2.0.0", Read("GalteNo.exe"));
        Assert.Equal("agent", Read("Agent/a.exe"));
        Assert.Equal("uninstaller", Read("Uninstall.exe"));
        Assert.False(File.Exists(Path.Combine(_target, "Keep.dll")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(_target + ".previous", "GalteNo.exe")));
    }

    [Fact]
    public void Delta_package_changes_removes_and_adds_over_the_installed_build()
    {
        // Keep.dll is the same in both builds, so it must survive in place, while Gone.dll is
        // removed and Agent/a.exe is added.
        Assert.Null(Apply(Package("1.0.0", Old, Delta), "1.0.0", out _));

        Assert.Equal("2.0.0", Read("GalteNo.exe"));
        Assert.Equal("same", Read("Keep.dll"));
        Assert.Equal("agent", Read("Agent/a.exe"));
        Assert.False(File.Exists(Path.Combine(_target, "Gone.dll")));
    }

    [Fact]
    public void Delta_for_another_base_version_is_refused_and_nothing_changes()
    {
        // The package expects 1.0.0 but the install is given as 0.9.0, so Apply must fail before
        // touching the target or leaving a staging folder.
        Assert.NotNull(Apply(Package("1.0.0", Old, Delta), "0.9.0", out _));

        Assert.Equal("1.0.0", Read("GalteNo.exe"));
        Assert.True(File.Exists(Path.Combine(_target, "Gone.dll")));
        Assert.False(Directory.Exists(_target + ".update"));
    }

    [Fact]
    public void Delta_whose_result_differs_from_its_digests_is_refused_and_nothing_changes()
    {
        // Made against a build whose Keep.dll is not the installed one, so the package does not ship it.
        var old = Old;
        var build = Delta;
        // Both builds agree on Keep.dll, so the package leaves it out, but the install still holds
        // "same"; the result then fails its digest check for that file, and the failure text must
        // name it.
        old["Keep.dll"] = build["Keep.dll"] = "changed, but not shipped";

        string? failure = Apply(Package("1.0.0", old, build), "1.0.0", out _);

        Assert.Contains("Keep.dll", failure);
        Assert.Equal("1.0.0", Read("GalteNo.exe"));
        Assert.False(Directory.Exists(_target + ".update"));
    }

    public void Dispose() => _folder.Dispose();
}
