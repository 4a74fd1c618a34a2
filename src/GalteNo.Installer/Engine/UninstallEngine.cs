using System;
using System.IO;

namespace GalteNo.Installer.Engine
{
    internal static class UninstallEngine
    {
        /// <summary>
        /// The client folder to remove: the one named on the command line, else the folder this
        /// uninstaller sits in when the launcher is beside it, else the recorded install; empty
        /// when none is found.
        /// </summary>
        public static string FindInstallFolder(SetupOptions options)
        {
            string? self = Path.GetDirectoryName(SystemIntegration.SelfPath);
            if (options.Folder is not null)
            {
                return options.Folder;
            }

            return !options.FromTemp && self is not null && File.Exists(Path.Combine(self, SystemIntegration.LauncherExe))
                ? self
                : SystemIntegration.Existing()?.Item1 ?? string.Empty;
        }

        /// <summary>
        /// Removes the launcher's folder, its uninstall entry and its shortcuts. Games and downloads
        /// (LorvedexApps beside the folder) and the settings (in the user's app data) stay.
        /// </summary>
        public static void Run(string folder, IProgress<Tuple<double, string>> progress)
        {
            if (folder.Length == 0)
            {
                throw new InvalidOperationException("سکانس روی این سیستم نصب نیست.");
            }

            progress.Report(Tuple.Create(0.05, "در حال بستن سکانس…"));
            if (Directory.Exists(folder))
            {
                SystemIntegration.StopAll(folder);
                string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    File.Delete(files[i]);
                    progress.Report(Tuple.Create(0.1 + (0.8 * (i + 1) / files.Length), "در حال حذف فایل‌ها…"));
                }

                Directory.Delete(folder, recursive: true);
            }

            progress.Report(Tuple.Create(0.95, "در حال پاک کردن میان‌برها…"));
            SystemIntegration.RemoveShortcuts();
            SystemIntegration.Unregister();
            progress.Report(Tuple.Create(1d, "حذف تمام شد."));
        }
    }
}
