using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace GalteNo.Installer.Engine
{
    /// <summary>
    /// Where this setup meets Windows: the per-user uninstall entry, the shortcuts, the default
    /// folders and the processes that run out of an install folder.
    /// </summary>
    internal static class SystemIntegration
    {
        public const string LauncherExe = "GalteNo.exe";

        public const string UninstallerName = "Uninstall.exe";

        private const string ProductName = "Lorvedex";

        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName;

        /// <summary>This exe (single-file, so the path of the setup program itself).</summary>
        public static string SelfPath { get; set; } = Environment.ProcessPath ?? string.Empty;

        /// <summary>The client folder and version recorded by the last install, or null when none is.</summary>
        public static Tuple<string, string?>? Existing()
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key?.GetValue("InstallLocation") is string folder && folder.Length > 0
                ? Tuple.Create(folder, key.GetValue("DisplayVersion") as string)
                : null;
        }

        /// <summary>The launcher goes in GalteNo inside the chosen folder; games go beside it in LorvedexApps.</summary>
        public static string ClientFolderOf(string folder) => Path.Combine(folder, "GalteNo");

        /// <summary>The system drive's Lorvedex folder, which the signed-in user can write to.</summary>
        public static string DefaultFolder() =>
            Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\", ProductName);

        /// <summary>Whether any process other than this one runs from an exe inside the folder.</summary>
        public static bool IsAnythingRunning(string folder)
        {
            var running = RunningFrom(folder);
            running.ForEach(p => p.Dispose());
            return running.Count > 0;
        }

        /// <summary>Closes what runs from the folder: asked to close first, ended after ten seconds.</summary>
        public static void StopAll(string folder)
        {
            foreach (var process in RunningFrom(folder))
            {
                using (process)
                {
                    try
                    {
                        if (!process.CloseMainWindow() || !process.WaitForExit(10000))
                        {
                            process.Kill();
                            process.WaitForExit(10000);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                    {
                        // Already gone, or not ours to end.
                    }
                }
            }
        }

        /// <summary>
        /// Starts the exe as the signed-in user. From an elevated setup the start goes through the
        /// shell (explorer), which runs it with the user's own, unelevated rights.
        /// </summary>
        public static void StartAsUser(string exe)
        {
            using var identity = WindowsIdentity.GetCurrent();
            var info = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                ? new ProcessStartInfo("explorer.exe", "\"" + exe + "\"")
                : new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty };
            Process.Start(info)?.Dispose();
        }

        /// <summary>The uninstall entry Windows lists under installed apps.</summary>
        public static void Register(string folder, PayloadManifest manifest)
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            string uninstaller = Path.Combine(folder, UninstallerName);
            key.SetValue("DisplayName", ProductName);
            key.SetValue("DisplayVersion", manifest.Version);
            key.SetValue("DisplayIcon", Path.Combine(folder, manifest.LauncherExe));
            key.SetValue("InstallLocation", folder);
            key.SetValue("UninstallString", $"\"{uninstaller}\" /target \"{folder}\"");
            key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /target \"{folder}\" /S");
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, manifest.SizeKb), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        /// <summary>Records the version an update swapped in, when an uninstall entry exists.</summary>
        public static void SetInstalledVersion(string version)
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
            key?.SetValue("DisplayVersion", version);
        }

        public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        /// <summary>The desktop and Start menu shortcuts to the launcher.</summary>
        public static void CreateShortcuts(string launcher)
        {
            foreach (string path in ShortcutPaths())
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available.");
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = launcher;
                link.WorkingDirectory = Path.GetDirectoryName(launcher);
                link.IconLocation = launcher + ",0";
                link.Save();
            }
        }

        public static void RemoveShortcuts()
        {
            foreach (string path in ShortcutPaths())
            {
                File.Delete(path);
            }
        }

        private static string[] ShortcutPaths() => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName + ".lnk"),
        };

        private static List<Process> RunningFrom(string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var found = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                string? path = null;
                try
                {
                    path = process.Id == Environment.ProcessId ? null : process.MainModule?.FileName;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Another user's or an elevated process cannot be read; it is skipped.
                }

                if (path is not null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }

            return found;
        }
    }
}
