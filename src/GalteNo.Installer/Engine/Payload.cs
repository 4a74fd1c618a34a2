using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace GalteNo.Installer.Engine
{
    /// <summary>What the payload installs: the launcher's version, its unpacked size and the exe to start.</summary>
    internal sealed record PayloadManifest(string Version, long SizeKb, string LauncherExe);

    /// <summary>
    /// The install package this setup exe carries: the launcher's publish folder as a zip, plus its
    /// manifest, both embedded by the build (see the csproj's LauncherPublishDir).
    /// </summary>
    internal sealed class Payload : IDisposable
    {
        private readonly ZipArchive _zip;

        internal Payload(Stream zip, Stream manifest)
        {
            _zip = new ZipArchive(zip, ZipArchiveMode.Read);
            var read = JsonSerializer.Deserialize<PayloadManifest>(manifest)
                ?? throw new InvalidDataException("The install package has no manifest.");
            // The size is read off the zip itself, so it always matches what is unpacked.
            Manifest = read with { SizeKb = _zip.Entries.Sum(e => e.Length) / 1024 };
        }

        public PayloadManifest Manifest { get; }

        /// <summary>The package embedded in this exe, or null for a build made without one.</summary>
        public static Payload? Open()
        {
            var assembly = typeof(Payload).Assembly;
            Stream? zip = assembly.GetManifestResourceStream("payload.zip");
            Stream? manifest = assembly.GetManifestResourceStream("payload.json");
            return zip is null || manifest is null ? null : new Payload(zip, manifest);
        }

        /// <summary>Unpacks every file into <paramref name="folder"/>, over older copies, reporting 5–85%.</summary>
        public void ExtractTo(string folder, IProgress<Tuple<double, string>> progress, CancellationToken cancellationToken)
        {
            double total = Math.Max(1L, _zip.Entries.Sum(e => e.Length));
            long done = 0;
            foreach (var entry in _zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string target = Path.Combine(folder, entry.FullName);
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                done += entry.Length;
                progress.Report(Tuple.Create(0.05 + (0.8 * done / total), "در حال کپی فایل‌ها…"));
            }
        }

        public void Dispose() => _zip.Dispose();
    }
}
