/*
 * Tests IArchiveService on zips built on the fly: a single zip, and one zip cut byte-wise into
 * .001 and .002 volumes that must validate and extract as one archive. Failure cases delete, empty
 * or truncate a volume and check the error codes. They also check that messages name the affected
 * parts by display name. Each instance owns a temp folder and a service provider, both released in
 * Dispose.
 */
using System.IO.Compression;
using GalteNo.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Installation;

public sealed class ArchiveServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services = InstallationServices.Build();
    /// <summary>Compressible, so the zip holds real deflate data that a cut part breaks.</summary>
    private readonly byte[] _payload = System.Text.Encoding.ASCII.GetBytes(
        string.Concat(Enumerable.Range(0, 40_000).Select(i => $"line {i * 7919 % 1000} ")));

    private IArchiveService Archives => _services.GetRequiredService<IArchiveService>();

    /// <summary>
    /// Builds a zip with the compressible payload as Game/data.bin and "hello" as Game/readme.txt;
    /// tests compare the extracted files against both.
    /// </summary>
    private string MakeZip(string name)
    {
        var path = Path.Combine(_folder.Path, name);
        // The using declaration disposes the archive as the method returns, which writes out the
        // finished zip after both entries.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry stream is closed before the next entry is created, since a zip in Create mode
        // allows only one open entry at a time.
        using (var entry = zip.CreateEntry("Game/data.bin").Open())
        {
            entry.Write(_payload);
        }

        using (var writer = new StreamWriter(zip.CreateEntry("Game/readme.txt").Open()))
        {
            writer.Write("hello");
        }

        return path;
    }

    /// <summary>Splits a zip into two byte volumes, as a multi-part download arrives.</summary>
    private List<ArchivePart> MakeTwoPartSet()
    {
        var bytes = File.ReadAllBytes(MakeZip("whole.zip"));
        // For an odd length the second volume gets the extra byte; the two volumes joined give
        // back the original zip.
        var half = bytes.Length / 2;
        var first = _folder.Write("Game.zip.001", bytes[..half]);
        var second = _folder.Write("Game.zip.002", bytes[half..]);
        // The display names "Part 1" and "Part 2" are what the error messages must mention.
        return [new ArchivePart("Part 1", first), new ArchivePart("Part 2", second)];
    }

    [Fact]
    public async Task Multi_part_set_validates_and_extracts_as_one_archive()
    {
        var parts = MakeTwoPartSet();

        // Validation runs before extraction; a successful extraction returns the output folder in
        // Value.
        Assert.True((await Archives.ValidateArchiveIntegrityAsync(parts)).IsSuccess);
        var extracted = await Archives.ExtractAsync(parts, Path.Combine(_folder.Path, "out"));

        Assert.True(extracted.IsSuccess);
        Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(extracted.Value, "Game", "data.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(extracted.Value, "Game", "readme.txt")));
    }

    [Fact]
    public async Task Single_zip_extracts()
    {
        var parts = new[] { new ArchivePart("Game", MakeZip("Game.zip")) };

        var extracted = await Archives.ExtractAsync(parts, Path.Combine(_folder.Path, "single"));

        Assert.True(extracted.IsSuccess);
        Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(extracted.Value, "Game", "data.bin")));
    }

    [Fact]
    public async Task Missing_and_empty_parts_are_named()
    {
        var parts = MakeTwoPartSet();
        // Only Part 2 is gone, so the first message must start with its name.
        File.Delete(parts[1].FilePath);

        var one = await Archives.ValidatePartsAsync(parts);
        // Part 1 is now empty and Part 2 still absent; the integrity check must name both in one
        // message.
        File.WriteAllBytes(parts[0].FilePath, []);
        var both = await Archives.ValidateArchiveIntegrityAsync(parts);
        // An empty part list is an error of its own, not a success.
        var none = await Archives.ValidatePartsAsync([]);

        Assert.Equal("Archive.MissingPart", one.Error.Code);
        Assert.StartsWith("Part 2", one.Error.Message);
        Assert.Contains("Part 1", both.Error.Message);
        Assert.Contains("Part 2", both.Error.Message);
        Assert.Equal("Archive.NoParts", none.Error.Code);
    }

    [Fact]
    public async Task Cut_part_fails_the_integrity_check()
    {
        var parts = MakeTwoPartSet();
        var bytes = File.ReadAllBytes(parts[1].FilePath);
        // Keeps only the first half of the second volume, which drops the end of the zip.
        File.WriteAllBytes(parts[1].FilePath, bytes[..(bytes.Length / 2)]);

        var result = await Archives.ValidateArchiveIntegrityAsync(parts);

        Assert.Equal("Archive.InvalidOrIncomplete", result.Error.Code);
    }

    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }
}
