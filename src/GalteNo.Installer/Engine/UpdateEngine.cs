using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace GalteNo.Installer.Engine
{
    /// <summary>
    /// The description inside an update package, as the launcher's release side writes it: the
    /// version it updates from (empty for a full package), the version it brings, the paths it
    /// removes and the SHA-256 of every file of the new build.
    /// </summary>
    internal sealed record DeltaInfo(string From, string To, IReadOnlyList<string> Removed, IReadOnlyDictionary<string, string> Files);

    /// <summary>
    /// Applies a launcher update package (a zip holding the new or changed files and
    /// <see cref="InfoFile"/>) to the install folder: the new build is put together and checked
    /// beside the folder, then swapped in, and the previous one is kept until the launcher has
    /// come up again.
    /// </summary>
    internal static class UpdateEngine
    {
        public const string InfoFile = ".delta.json";

        private static readonly TimeSpan WatchTime = TimeSpan.FromSeconds(15);

        private static string? _previousVersion;

        public static bool Swap(SetupOptions options, IProgress<Tuple<double, string>> progress, out string? failure)
        {
            string? package = options.Get("apply");
            string? target = options.Folder;
            if (package is null || target is null || !File.Exists(package))
            {
                failure = "بسته‌ی به‌روزرسانی پیدا نشد.";
                return false;
            }

            progress.Report(Tuple.Create(0.05, "در حال بستن سکانس…"));
            // A working directory inside the install folder (inherited from whoever started this)
            // would keep the folder from being swapped.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            SystemIntegration.StopAll(target);
            _previousVersion = SystemIntegration.Existing()?.Item2;
            failure = Apply(package, target, _previousVersion, progress, out string version);
            if (failure is null)
            {
                SystemIntegration.SetInstalledVersion(version);
            }

            return failure is null;
        }

        /// <summary>
        /// Builds the updated program in "&lt;folder&gt;.update", checks every file against the
        /// package's digests and swaps it in, keeping the old one as "&lt;folder&gt;.previous".
        /// A delta is refused unless it updates from <paramref name="installedVersion"/>. Returns
        /// null, or why nothing was changed.
        /// </summary>
        internal static string? Apply(string package, string target, string? installedVersion, IProgress<Tuple<double, string>> progress, out string version)
        {
            version = string.Empty;
            target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            using var zip = ZipFile.OpenRead(package);
            var description = zip.GetEntry(InfoFile);
            if (description is null)
            {
                return "بسته‌ی به‌روزرسانی شرح ندارد.";
            }

            DeltaInfo? info;
            using (var stream = description.Open())
            {
                info = JsonSerializer.Deserialize<DeltaInfo>(stream);
            }

            // A full package names no base version and replaces the whole program.
            bool full = info is not null && string.IsNullOrEmpty(info.From);
            if (info is null || (!full && !string.Equals(info.From, installedVersion, StringComparison.Ordinal)))
            {
                return "این به‌روزرسانی برای نسخه‌ی دیگری از سکانس است.";
            }

            string staging = target + ".update";
            string backup = target + ".previous";
            DeleteIfThere(staging);
            DeleteIfThere(backup);
            progress.Report(Tuple.Create(0.15, "در حال آماده‌سازی نسخه‌ی تازه…"));
            // A delta builds on a copy of the current program; a full package starts empty and
            // keeps only the uninstaller, which is not part of the launcher's build.
            Directory.CreateDirectory(staging);
            string uninstaller = Path.Combine(target, SystemIntegration.UninstallerName);
            if (!full)
            {
                CopyTree(target, staging);
            }
            else if (File.Exists(uninstaller))
            {
                File.Copy(uninstaller, Path.Combine(staging, SystemIntegration.UninstallerName));
            }

            string? failure = Unpack(zip, info, staging, progress) ?? Verify(staging, info.Files);
            if (failure is not null)
            {
                DeleteIfThere(staging);
                return failure;
            }

            progress.Report(Tuple.Create(0.9, "در حال جایگزینی نسخه‌ی تازه…"));
            Directory.Move(target, backup);
            try
            {
                Directory.Move(staging, target);
            }
            catch (IOException)
            {
                Directory.Move(backup, target);
                throw;
            }

            progress.Report(Tuple.Create(1d, "به‌روزرسانی انجام شد."));
            version = info.To;
            return null;
        }

        /// <summary>
        /// Starts the updated launcher unless /nolaunch, and watches it through its start: when
        /// nothing runs from the folder after that, the previous version is put back and started.
        /// The previous version is dropped once the launcher is up.
        /// </summary>
        public static void Watch(SetupOptions options)
        {
            string target = Path.GetFullPath(options.Folder!).TrimEnd(Path.DirectorySeparatorChar);
            string backup = target + ".previous";
            string launcher = Path.Combine(target, SystemIntegration.LauncherExe);
            try
            {
                if (!options.NoLaunch)
                {
                    SystemIntegration.StartAsUser(launcher);
                    Thread.Sleep(WatchTime);
                    if (!SystemIntegration.IsAnythingRunning(target) && Directory.Exists(backup))
                    {
                        Directory.Move(target, target + ".failed");
                        Directory.Move(backup, target);
                        DeleteIfThere(target + ".failed");
                        if (_previousVersion is not null)
                        {
                            SystemIntegration.SetInstalledVersion(_previousVersion);
                        }

                        SystemIntegration.StartAsUser(launcher);
                        return;
                    }
                }

                DeleteIfThere(backup);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // The window is hidden by now; what could not be done is left as it is.
            }
        }

        private static string? Unpack(ZipArchive zip, DeltaInfo info, string staging, IProgress<Tuple<double, string>> progress)
        {
            string root = staging + Path.DirectorySeparatorChar;
            // Removals run first, so a path both removed and shipped ends up with the shipped file.
            foreach (string gone in info.Removed)
            {
                string path = Path.GetFullPath(Path.Combine(staging, gone));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return "بسته‌ی به‌روزرسانی فایلی بیرون از پوشه‌ی برنامه را نام می‌برد.";
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            int done = 0;
            foreach (var entry in zip.Entries)
            {
                done++;
                if (entry.FullName == InfoFile || entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    continue;
                }

                string path = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return "بسته‌ی به‌روزرسانی فایلی بیرون از پوشه‌ی برنامه دارد.";
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwrite: true);
                progress.Report(Tuple.Create(0.2 + (0.6 * done / zip.Entries.Count), "در حال باز کردن فایل‌ها…"));
            }

            return null;
        }

        /// <summary>The first listed file that is missing or differs from its digest, or null.</summary>
        private static string? Verify(string folder, IReadOnlyDictionary<string, string> files)
        {
            foreach (var (relative, sha256) in files)
            {
                string path = Path.Combine(folder, relative);
                if (!File.Exists(path))
                {
                    return "پس از به‌روزرسانی این فایل نیست: " + relative;
                }

                using var stream = File.OpenRead(path);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return "پس از به‌روزرسانی این فایل درست نیست: " + relative;
                }
            }

            return null;
        }

        private static void CopyTree(string from, string to)
        {
            foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        }

        private static void DeleteIfThere(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}
