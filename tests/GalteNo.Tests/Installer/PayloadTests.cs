/*
 * Tests the installer's Payload, built from an in-memory zip and a JSON manifest stream, and
 * InstallEngine.Validate for the target folder. The payload test checks the parsed manifest and
 * that files, including an explicit folder entry, extract under the target. It also checks that
 * the last progress report is 0.85.
 */
using System.IO.Compression;
using System.Text;
using GalteNo.Installer.Engine;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.Installer;

public sealed class PayloadTests : IDisposable
{
    private readonly TempFolder _folder = new();

    [Fact]
    public void Payload_extracts_the_launcher_into_the_folder_and_reads_its_manifest()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, so it can be
        // rewound for Payload.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var exe = archive.CreateEntry("GalteNo.exe").Open())
            {
                exe.Write(new byte[3072]);
            }

            // An explicit folder entry, which extraction must handle next to the file inside it.
            archive.CreateEntry("Agent/");
            using var agent = new StreamWriter(archive.CreateEntry("Agent/LorvedexTranslationAgent.exe").Open());
            agent.Write("agent");
        }

        // Rewound so Payload reads the zip from its start.
        zip.Position = 0;
        var manifest = new MemoryStream(Encoding.UTF8.GetBytes("{ \"Version\": \"1.4.2\", \"LauncherExe\": \"GalteNo.exe\" }"));
        var reports = new List<double>();
        string target = Path.Combine(_folder.Path, "Lorvedex", "GalteNo");

        using (var payload = new Payload(zip, manifest))
        {
            // The JSON carries only Version and LauncherExe, so Payload supplies the middle value
            // itself.
            Assert.Equal(new PayloadManifest("1.4.2", 3, "GalteNo.exe"), payload.Manifest);
            // SyncProgress reports on the calling thread, so the list is complete when ExtractTo
            // returns; only the fraction in Item1 is kept.
            payload.ExtractTo(target, new SyncProgress<Tuple<double, string>>(p => reports.Add(p.Item1)), CancellationToken.None);
        }

        Assert.Equal(3072, new FileInfo(Path.Combine(target, "GalteNo.exe")).Length);
        Assert.Equal("agent", File.ReadAllText(Path.Combine(target, "Agent", "LorvedexTranslationAgent.exe")));
        // Extraction ends its progress at 0.85, to three decimals, not at 1.0.
        Assert.Equal(0.85, reports[^1], 3);
    }

    [Fact]
    public void Install_folder_must_be_a_full_path_on_a_ready_drive()
    {
        // Validate returns null for a rooted path, and a message for a relative path or
        // whitespace.
        Assert.Null(InstallEngine.Validate(Path.Combine(_folder.Path, "Lorvedex")));
        Assert.NotNull(InstallEngine.Validate(Path.Combine("Games", "Lorvedex")));
        Assert.NotNull(InstallEngine.Validate(" "));
    }

    public void Dispose() => _folder.Dispose();
}
