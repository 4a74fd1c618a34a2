/*
 * Keeps maintenance runs from locking the folder they change. When the running executable sits
 * inside the install folder, FromTemp copies it into a new temp directory and starts the copy with
 * the original arguments plus the from-temp flag and this process id to wait for; the caller then
 * shuts down. When that copy exits, CleanUpAfterExit starts a hidden shell command that pauses and
 * then deletes the temp directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GalteNo.Installer.Engine
{
    internal static class Relaunch
    {
        // وقتی از داخل پوشه‌ی نصب اجرا شده، از روی یک کپی در temp دوباره اجرا می‌کند
        // تا فایل‌های همین پوشه آزاد شوند
        public static bool FromTemp(SetupOptions options, string installFolder)
        {
            string self = SystemIntegration.SelfPath;
            string? directory = Path.GetDirectoryName(self);
            // Returns false, meaning keep running here, when already relaunched, when either
            // folder is unknown, or when the executable's directory does not start with the
            // install folder, ignoring case; e.g. C:\App\bin inside C:\App relaunches.
            if (options.FromTemp
                || directory is null
                || string.IsNullOrEmpty(installFolder)
                || !directory.StartsWith(Path.GetFullPath(installFolder), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A fresh GUID gives each relaunch its own directory.
            string temp = Path.Combine(Path.GetTempPath(), "LorvedexMaintenance-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string copy = Path.Combine(temp, Path.GetFileName(self));
            File.Copy(self, copy, overwrite: true);

            // از آن موقع صبر می‌کند تا همین پروسه تمام شده باشد و بعد می‌رود سراغ نصب
            string arguments = string.Join(" ", System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Select(options.Args, a => a.Contains(" ") ? "\"" + a + "\"" : a),
                new[] { "/from-temp", "/wait", Process.GetCurrentProcess().Id.ToString() }));

            var info = new ProcessStartInfo(copy, arguments)
            {
                UseShellExecute = true,
            };
            Process.Start(info);
            return true;
        }

        public static void CleanUpAfterExit()
        {
            string? self = Path.GetDirectoryName(SystemIntegration.SelfPath);
            if (self is null)
            {
                return;
            }

            try
            {
                // Pinging localhost four times makes a pause of about three seconds, so this
                // process can exit and release its file before rmdir removes the directory.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"{self}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
            }
        }
    }
}
