using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteNo.Installer.Engine;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.Installer;

/// <summary>Update packages in the launcher's release format, applied to an install folder.</summary>
public sealed class UpdateEngineTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly string _target;

    public UpdateEngineTests()
    {
        _target = Path.Combine(_folder.Path, "GalteNo");
        Install(("GalteNo.exe", "1.0.0"), ("Keep.dll", "same"), ("Gone.dll", "old"), ("Uninstall.exe", "uninstaller"));
    }

    private void Install(params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            _folder.Write(Path.Combine("GalteNo", path), Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>A zip of the shipped files of the new build and its .delta.json: the base version,
    /// the removed paths and the digest of every file of the new build.</summary>
    private string Package(string from, IReadOnlyDictionary<string, string> build, string[] shipped, params string[] removed)
    {
        string path = Path.Combine(_folder.Path, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in shipped)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(build[name]);
        }

        var files = build.ToDictionary(f => f.Key, f => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))));
        using var info = zip.CreateEntry(UpdateEngine.InfoFile).Open();
        JsonSerializer.Serialize(info, new { From = from, To = "2.0.0", Removed = removed, Files = files });
        return path;
    }

    private string? Apply(string package, string installed, out string version) =>
        UpdateEngine.Apply(package, _target, installed, new SyncProgress(_ => { }), out version);

    private string Read(string path) => File.ReadAllText(Path.Combine(_target, path));

    private Dictionary<string, string> Delta => new() { ["GalteNo.exe"] = "2.0.0", ["Keep.dll"] = "same", ["Agent/a.exe"] = "agent" };

    [Fact]
    public void Full_package_replaces_the_program_and_keeps_the_uninstaller()
    {
        var build = new Dictionary<string, string> { ["GalteNo.exe"] = "2.0.0", ["Agent/a.exe"] = "agent" };

        Assert.Null(Apply(Package("", build, [.. build.Keys]), "1.0.0", out var version));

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
        Assert.Null(Apply(Package("1.0.0", Delta, ["GalteNo.exe", "Agent/a.exe"], "Gone.dll"), "1.0.0", out _));

        Assert.Equal("2.0.0", Read("GalteNo.exe"));
        Assert.Equal("same", Read("Keep.dll"));
        Assert.Equal("agent", Read("Agent/a.exe"));
        Assert.False(File.Exists(Path.Combine(_target, "Gone.dll")));
    }

    [Fact]
    public void Delta_for_another_base_version_is_refused_and_nothing_changes()
    {
        Assert.NotNull(Apply(Package("1.0.0", Delta, ["GalteNo.exe", "Agent/a.exe"], "Gone.dll"), "0.9.0", out _));

        Assert.Equal("1.0.0", Read("GalteNo.exe"));
        Assert.True(File.Exists(Path.Combine(_target, "Gone.dll")));
        Assert.False(Directory.Exists(_target + ".update"));
    }

    [Fact]
    public void Delta_whose_result_differs_from_its_digests_is_refused_and_nothing_changes()
    {
        var build = Delta;
        build["Keep.dll"] = "changed, but not shipped";

        string? failure = Apply(Package("1.0.0", build, ["GalteNo.exe", "Agent/a.exe"]), "1.0.0", out _);

        Assert.Contains("Keep.dll", failure);
        Assert.Equal("1.0.0", Read("GalteNo.exe"));
        Assert.False(Directory.Exists(_target + ".update"));
    }

    public void Dispose() => _folder.Dispose();
}
