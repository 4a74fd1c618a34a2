/*
 * Starts setup by parsing the command line into the shared Options, then sends control to
 * uninstall, update or install depending on the mode. Each path either hands off to a relaunched
 * temp copy, finishes headless when the silent flag is set, or opens MainWindow with the payload
 * or target folder. Because shutdown is explicit, each branch that opens no window calls Shutdown
 * itself. An exception thrown during startup is printed to standard error when silent, or shown in
 * a message box otherwise, and the exit code is 1.
 */
using System;
using System.IO;
using System.Windows;
using GalteNo.Installer.Engine;

namespace GalteNo.Installer
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned at the start of OnStartup; the null-forgiving initializer means it reads as
        /// null until then.
        /// </summary>
        internal static SetupOptions Options { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Options = new SetupOptions(e.Args);
            // With explicit shutdown the app keeps running after windows close until Shutdown is
            // called, so the silent and relaunch paths must exit on their own.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                switch (Options.Mode)
                {
                    case SetupMode.Uninstall:
                        StartUninstall();
                        break;
                    case SetupMode.Update:
                        StartUpdate();
                        break;
                    default:
                        StartInstall();
                        break;
                }
            }
            catch (Exception ex)
            {
                if (Options.Silent)
                {
                    Console.Error.WriteLine(ex.Message);
                    Shutdown(1);
                    return;
                }

                MessageBox.Show(ex.Message, "Lorvedex", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (Options.FromTemp)
            {
                // کپی توی پوشه‌ی موقت خودش را پاک می‌کند تا بعد از بسته شدن
                Relaunch.CleanUpAfterExit();
            }

            base.OnExit(e);
        }

        private void StartUninstall()
        {
            // The folder is found first so the relaunch check can tell whether this executable
            // lives inside it; an empty result skips relaunching.
            string folder = UninstallEngine.FindInstallFolder(Options);
            // Runs before the relaunch check, so a copy started by an earlier instance only
            // proceeds once that instance has exited.
            WaitForParent();

            // وقتی از داخل پوشه‌ی نصب اجرا شده، یک کپی موقت می‌سازد و از آن اجرا می‌کند
            // تا پوشه‌ی نصب پاک شود
            if (folder.Length > 0 && Relaunch.FromTemp(Options, folder))
            {
                Shutdown(0);
                return;
            }

            if (Options.Silent)
            {
                // The progress object has no handler, so silent runs drop progress reports.
                UninstallEngine.Run(folder, new System.Progress<Tuple<double, string>>());
                Shutdown(0);
                return;
            }

            new MainWindow(Options, null, folder).Show();
        }

        // وقتی به‌روزرسانی خودکار این را اجرا می‌کند، نسخه‌ی قبلی هنوز بسته نشده
        private void WaitForParent()
        {
            // The wait option carries a process id; a missing or non-numeric value means there is
            // nothing to wait for.
            if (!int.TryParse(Options.Get("wait"), out int pid))
            {
                return;
            }

            try
            {
                using var parent = System.Diagnostics.Process.GetProcessById(pid);
                // Waits at most 20 seconds, then continues whether or not the process has exited.
                parent.WaitForExit(20000);
            }
            catch (ArgumentException)
            {
                // قبلاً بسته شده
            }
        }

        private void StartUpdate()
        {
            // Update requires a folder from /D or /target; without one the exception reaches the
            // catch in OnStartup.
            string target = Options.Folder ?? throw new InvalidOperationException("Updater.exe needs /target <folder>.");
            WaitForParent();

            if (Relaunch.FromTemp(Options, target))
            {
                Shutdown(0);
                return;
            }

            if (Options.Silent)
            {
                // Swap reports failure through its out message instead of throwing, so the message
                // is printed and exit code 1 is returned.
                bool done = UpdateEngine.Swap(Options, new System.Progress<Tuple<double, string>>(), out string? failure);
                if (done)
                {
                    UpdateEngine.Watch(Options);
                }
                else
                {
                    Console.Error.WriteLine(failure);
                }

                Shutdown(done ? 0 : 1);
                return;
            }

            new MainWindow(Options, null, target).Show();
        }

        private void StartInstall()
        {
            var payload = Payload.Open()
                ?? throw new InvalidDataException("بسته‌ی نصب در این فایل نیست.");

            if (Options.Silent)
            {
                // با /D شما می‌خواهید مسیر مشخص نصب شود؛ بدون آن، نسخه نصب‌شده
                // قبلی جا عوض نمی‌کند.
                string folder = Options.Folder is null
                    ? SystemIntegration.Existing()?.Item1 ?? SystemIntegration.ClientFolderOf(SystemIntegration.DefaultFolder())
                    : SystemIntegration.ClientFolderOf(Options.Folder);
                InstallEngine.Run(payload, folder, !Options.NoShortcuts, new System.Progress<Tuple<double, string>>(), System.Threading.CancellationToken.None);
                // Disposed here because no window takes the payload in the silent path.
                payload.Dispose();
                Shutdown(0);
                return;
            }

            new MainWindow(Options, payload, null).Show();
        }
    }
}
