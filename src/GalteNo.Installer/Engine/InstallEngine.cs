using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalteNo.Installer.Engine
{
    internal static class InstallEngine
    {
        /// <summary>Why the folder can't take the install, or null when it can.</summary>
        public static string? Validate(string folder)
        {
            const string invalid = "مسیر نصب معتبر نیست؛ یک مسیر کامل مثل D:\\Games انتخاب کنید.";
            if (string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(folder))
            {
                return invalid;
            }

            try
            {
                string drive = Path.GetPathRoot(Path.GetFullPath(folder))!;
                return new DriveInfo(drive).IsReady ? null : $"درایو {drive} در دسترس نیست.";
            }
            catch (ArgumentException)
            {
                // A network path: DriveInfo takes drive letters only.
                return invalid;
            }
        }

        /// <summary>
        /// Closes a launcher that runs from the folder, unpacks the payload into it, puts the
        /// uninstaller beside it and records the install. Returns a note for the done page when a
        /// step that the launcher can do without (shortcuts) failed.
        /// </summary>
        public static string? Run(Payload payload, string folder, bool createShortcuts, IProgress<Tuple<double, string>> progress, CancellationToken cancellationToken)
        {
            folder = Path.GetFullPath(folder);
            SystemIntegration.StopAll(folder);
            Directory.CreateDirectory(folder);
            payload.ExtractTo(folder, progress, cancellationToken);

            progress.Report(Tuple.Create(0.9, "در حال ثبت برنامه…"));
            string uninstaller = Path.Combine(folder, SystemIntegration.UninstallerName);
            if (!string.Equals(Path.GetFullPath(SystemIntegration.SelfPath), uninstaller, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(SystemIntegration.SelfPath, uninstaller, overwrite: true);
            }

            SystemIntegration.Register(folder, payload.Manifest);

            string? note = null;
            if (createShortcuts)
            {
                progress.Report(Tuple.Create(0.95, "در حال ساخت میان‌برها…"));
                try
                {
                    SystemIntegration.CreateShortcuts(Path.Combine(folder, payload.Manifest.LauncherExe));
                }
                catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    note = "میان‌بر سکانس ساخته نشد: " + ex.Message;
                }
            }

            progress.Report(Tuple.Create(1d, "نصب تمام شد."));
            return note;
        }
    }
}
