/*
 * Unit tests of the update pieces, without AppHost. They parse a manifest and pick releases,
 * create and apply a delta between two build folders, and sign and verify feed bytes. Each test
 * instance works in its own temp folder, which Dispose deletes with all its contents.
 */
using System.IO.Compression;
using System.Text;
using GalteNo.AppServices;

namespace GalteNo.Tests.AppServices;

public sealed class LauncherUpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("galteno-update-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// 64 hex digits in mixed case; the parsed package keeps them lowercased.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    [Fact]
    public void Manifest_offers_the_newest_stable_release_that_has_a_safe_package()
    {
        // Of five entries, four survive parsing. From 1.1.0 the stable pick passes over 1.3.0 for
        // its Beta channel and 1.4.0 for its plain-http package. It returns 1.2.0, whose http
        // delta comes back null.
        var manifest = UpdateManifest.Parse("""
            {"releases":[
              {"version":"1.2.0","package":{"url":"https://u/1.2.zip","sha256":"SHA","size":10,
                "delta":{"from":"1.1.0","url":"http://evil/d.zip","sha256":"SHA","size":2}}},
              {"version":"1.3.0","channel":"Beta","package":{"url":"https://u/1.3.zip","sha256":"SHA","size":10}},
              {"version":"1.4.0","package":{"url":"http://u/1.4.zip","sha256":"SHA","size":10}},
              {"version":"v1.1.5","package":{"url":"https://u/1.1.5.zip","sha256":"SHA","size":10}},
              {"version":"bad"}
            ]}
            """.Replace("SHA", Sha))!;

        var stable = manifest.NewestAfter("1.1.0");

        Assert.Equal(4, manifest.Releases.Count);
        Assert.Equal("1.2.0", stable.Version);
        Assert.Equal(Sha.ToLowerInvariant(), stable.Package!.Sha256);
        Assert.Null(stable.Package.Delta);
        // With beta allowed, 1.3.0 is picked. The http-only 1.4.0 is still passed over.
        Assert.Equal("1.3.0", manifest.NewestAfter("1.1.0", includeBeta: true).Version);
        // Nothing newer than 1.3.0 counts, because 1.4.0 is never offered.
        Assert.Null(manifest.NewestAfter("1.3.0", includeBeta: true));
        // A releases value that is not an array fails the whole parse.
        Assert.Null(UpdateManifest.Parse("{\"releases\":3}"));
    }

    [Fact]
    public void Delta_turns_the_old_build_into_the_new_and_refuses_another_version_or_a_tampered_file()
    {
        // Writes each file under _folder/name, creating subfolders such as Data first.
        string Build(string name, params (string Path, string Text)[] files)
        {
            var root = Path.Combine(_folder, name);
            foreach (var (path, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
                File.WriteAllText(Path.Combine(root, path), text);
            }
            return root;
        }
        var old = Build("old", ("GalteNo.exe", "v1"), ("same.dll", "s"), ("gone.dll", "g"));
        var fresh = Build("new", ("GalteNo.exe", "v2"), ("same.dll", "s"), ("Data/new.json", "{}"));
        var zip = Path.Combine(_folder, "delta.zip");

        // For this pair Create returns 2. GalteNo.exe differs, Data/new.json is new, same.dll is
        // equal and gone.dll is dropped.
        var changed = LauncherDelta.Create(old, fresh, zip, "1.0.0", "1.1.0");
        // Tried before the real apply, so the old folder is still untouched when the version is
        // refused.
        var wrongVersion = LauncherDelta.Apply(old, zip, "0.9.0");
        // Apply rewrites the old folder in place; gone.dll is deleted from it.
        var applied = LauncherDelta.Apply(old, zip, "1.0.0");
        // The GalteNo.exe entry is swapped for other content, so the result of the next apply
        // cannot match what the delta expects.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("GalteNo.exe")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("GalteNo.exe").Open());
            writer.Write("tampered");
        }
        var tampered = LauncherDelta.Apply(old, zip, "1.0.0");

        Assert.Equal(2, changed);
        Assert.Equal("The delta is for another version.", wrongVersion);
        Assert.Null(applied);
        Assert.Equal("Differs after applying: GalteNo.exe", tampered);
        Assert.False(File.Exists(Path.Combine(old, "gone.dll")));
    }

    [Fact]
    public void Signature_holds_only_for_the_signed_bytes()
    {
        var (privateKey, publicKey) = UpdateSigning.GenerateKeys();
        var feed = Encoding.UTF8.GetBytes("{\"releases\":[]}");
        var signature = UpdateSigning.Sign(feed, privateKey);

        Assert.True(UpdateSigning.Verify(feed, signature, publicKey));
        Assert.False(UpdateSigning.Verify(Encoding.UTF8.GetBytes("{\"releases\":[ ]}"), signature, publicKey));
        Assert.False(UpdateSigning.Verify(feed, "not base64!", publicKey));
    }
}
