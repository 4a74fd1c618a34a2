/*
 * Runs the interactive setup as one window whose four pages (welcome, progress, done, error) are
 * switched by visibility. The constructor sets texts and the starting folder per mode, and update
 * mode skips the welcome page and starts work once loaded. RunAsync is shared by the primary
 * button, retry and the automatic update start. It validates the folder, offers to close a running
 * launcher, runs the engine on a worker thread with progress sent back to the UI, and ends on the
 * done or error page. The _busy flag blocks re-entry and closing while work runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using GalteNo.Installer.Engine;

namespace GalteNo.Installer
{
    public partial class MainWindow : Window
    {
        private readonly SetupOptions _options;
        private readonly Payload? _payload;
        private readonly string? _targetFolder;
        private readonly SetupMode _mode;
        /// <summary>
        /// The folder shown to the user; for install, InstallTarget turns it into the real client
        /// folder.
        /// </summary>
        private string _folder;
        /// <summary>
        /// True only while RunAsync is working; Escape, Cancel and a second RunAsync check it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set after a successful install; ShowDone displays it and OnFinish launches from it.
        /// </summary>
        private string? _installedFolder;

        // وقتی نسخه‌ای از قبل نصب است، پیش‌فرض جای آن است؛ تا وقتی خودتان جای تازه‌ای
        // انتخاب نکرده‌اید هم همان مبنا می‌ماند
        private string? _existingFolder;
        /// <summary>
        /// True once a folder came from /D or /target or the picker, which stops InstallTarget from
        /// reusing the existing installation.
        /// </summary>
        private bool _folderChosen;

        internal MainWindow(SetupOptions options, Payload? payload, string? targetFolder)
        {
            InitializeComponent();
            _options = options;
            _payload = payload;
            _targetFolder = targetFolder;
            _mode = options.Mode;

            // The clip is rebuilt on every resize so the scene keeps the card's rounded corners, 2
            // pixels smaller than the card.
            Card.SizeChanged += (_, e) => Scene.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width - 2d, e.NewSize.Height - 2d), radiusX: 21d, radiusY: 21d);
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && !_busy)
                {
                    Close();
                }
            };

            // Closing the window ends the app, since App uses explicit shutdown.
            Closed += (_, _) => Application.Current.Shutdown();

            if (_mode == SetupMode.Uninstall)
            {
                _folder = targetFolder ?? string.Empty;
                WelcomeTitle.Text = "حذف سکانس";
                WelcomeSub.Text = "بازی‌ها، دانلودها و تنظیمات شما حذف نمی‌شود.";
                PrimaryButton.Content = "حذف";
                ChangeButton.Visibility = Visibility.Collapsed;
                SpaceText.Visibility = Visibility.Collapsed;
            }
            else if (_mode == SetupMode.Update)
            {
                // به‌روزرسانی خودکار: بدون هیچ صفحه‌ای، همان‌جایی که نسخه نصب شده هست
                _folder = targetFolder ?? string.Empty;
                // Update work starts as soon as the window loads, with no user input.
                Loaded += async (_, _) => await RunAsync();
            }
            else
            {
                // App passes a payload only in install mode, so it is present here.
                var manifest = payload!.Manifest;
                var existing = SystemIntegration.Existing();
                _existingFolder = existing?.Item1;
                // Starting folder order: /D or /target, then the existing installation, then the
                // default location.
                _folder = options.Folder ?? (existing is not null ? existing.Item1 : SystemIntegration.DefaultFolder());
                _folderChosen = options.Folder is not null;

                if (existing is not null)
                {
                    WelcomeTitle.Text = "به‌روزرسانی سکانس";
                    WelcomeSub.Text = string.IsNullOrEmpty(existing.Item2)
                        ? $"نسخه‌ی جدید: {manifest.Version}"
                        : $"نسخه‌ی نصب‌شده {existing.Item2} · نسخه‌ی جدید {manifest.Version}";
                    PrimaryButton.Content = "به‌روزرسانی";
                }
                else
                {
                    WelcomeSub.Text = $"نسخه‌ی {manifest.Version}";
                }

                // Size is shown in whole megabytes, at least 1; e.g. 2500 KB shows 2 and 300 KB
                // shows 1.
                SpaceText.Text = $"فضای لازم: حدود {Math.Max(1L, manifest.SizeKb / 1024L):N0} مگابایت"
                    + (existing is null ? " · برنامه در GalteNo و بازی‌ها در LorvedexApps" : string.Empty);
            }

            FolderText.Text = _folder;

            // Update has no welcome step, so the progress page is shown from the start.
            if (_mode == SetupMode.Update)
            {
                Show(ProgressPage);
            }
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            // A press that starts on a button is not treated as a drag, so buttons still get their
            // clicks; DragMove throws when the left button is no longer down, and that is ignored.
            if (e.ButtonState == MouseButtonState.Pressed
                && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
            {
                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void OnChangeFolder(object sender, RoutedEventArgs e)
        {
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = "پوشه‌ی نصب سکانس را انتخاب کنید",
                ShowNewFolderButton = true,
            };
            if (dialog.ShowDialog() != Forms.DialogResult.OK)
            {
                return;
            }

            // زیرپوشه‌ی Lorvedex خودمان می‌سازد؛ پس اگر همین پوشه را انتخاب کرد
            // دوباره Lorvedex\Lorvedex نساز
            string chosen = dialog.SelectedPath.TrimEnd('\\');
            // Picking D:\Games gives D:\Games\Lorvedex, while picking D:\Lorvedex\ stays D:\Lorvedex.
            _folder = string.Equals(Path.GetFileName(chosen), "Lorvedex", StringComparison.OrdinalIgnoreCase)
                ? chosen
                : Path.Combine(chosen, "Lorvedex");

            // From now on InstallTarget uses this folder instead of the existing installation.
            _folderChosen = true;
            FolderText.Text = _folder;
            // Hides an earlier validation error, since the folder has changed.
            WelcomeError.Visibility = Visibility.Collapsed;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                Close();
            }
        }

        private async void OnPrimary(object sender, RoutedEventArgs e)
        {
            await RunAsync();
        }

        private async void OnRetry(object sender, RoutedEventArgs e)
        {
            await RunAsync();
        }

        private async Task RunAsync()
        {
            if (_busy)
            {
                return;
            }

            if (_mode == SetupMode.Install)
            {
                // Only install validates; a returned message is shown on the welcome page and no
                // work starts.
                string? folderError = InstallEngine.Validate(_folder);
                if (folderError is not null)
                {
                    WelcomeError.Text = folderError;
                    WelcomeError.Visibility = Visibility.Visible;
                    return;
                }
            }

            // The folder checked for a running launcher is the uninstall target or the install
            // destination; update checks none.
            string? launcher = _mode == SetupMode.Uninstall ? _targetFolder
                : _mode == SetupMode.Install ? InstallTarget() : null;
            // If the user declines, the method returns and the welcome page stays as it was.
            if (!string.IsNullOrEmpty(launcher) && SystemIntegration.IsAnythingRunning(launcher) && !AskToCloseLauncher())
            {
                return;
            }

            // Set before any await so a second click cannot start another run.
            _busy = true;
            Show(ProgressPage);
            SetProgress(0.02, "در حال آماده‌سازی…");

            // Progress created on the UI thread posts its callbacks back to that thread, so
            // SetProgress can touch controls even when reports come from Task.Run.
            var progress = new System.Progress<Tuple<double, string>>(p => SetProgress(p.Item1, p.Item2));

            try
            {
                string? note = null;
                if (_mode == SetupMode.Uninstall)
                {
                    string folder = _targetFolder ?? string.Empty;
                    await Task.Run(() => UninstallEngine.Run(folder, progress));
                }
                else if (_mode == SetupMode.Update)
                {
                    string? failure = null;
                    // The out value is assigned inside the lambda and read after the await.
                    var done = await Task.Run(() => UpdateEngine.Swap(_options, progress, out failure));
                    if (!done)
                    {
                        // A failed swap becomes an exception so it reaches the same error page as
                        // other failures.
                        throw new InvalidOperationException(failure);
                    }

                    // After a short pause the window hides while Watch runs, then the app shuts
                    // down without showing a done page; finally still clears _busy.
                    await Task.Delay(800);
                    Hide();
                    await Task.Run(() => UpdateEngine.Watch(_options));
                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    string target = InstallTarget();
                    note = await Task.Run(() => InstallEngine.Run(_payload!, target, !_options.NoShortcuts, progress, System.Threading.CancellationToken.None));
                    _installedFolder = Path.GetFullPath(target);
                }

                // A half-second pause before switching pages, so the finished progress bar is
                // seen.
                await Task.Delay(500);
                ShowDone(note);
            }
            catch (Exception ex)
            {
                ErrorTitle.Text = _mode switch
                {
                    SetupMode.Uninstall => "حذف کامل نشد",
                    SetupMode.Update => "به‌روزرسانی انجام نشد",
                    _ => "نصب کامل نشد",
                };
                ErrorText.Text = ex.Message;
                Show(ErrorPage);
            }
            finally
            {
                // Cleared after success and failure alike, so Retry on the error page can run
                // again.
                _busy = false;
            }
        }

        // وقتی نسخه‌ای از قبل نصب است و جای تازه‌ای نداده‌اید، همان‌جا به‌روزرسانی می‌شود
        private string InstallTarget() =>
            _existingFolder is not null && !_folderChosen
                ? _existingFolder
                : SystemIntegration.ClientFolderOf(_folder);

        private static bool AskToCloseLauncher()
        {
            // The default answer is No and the text reads right-to-left; only an explicit Yes
            // continues.
            var answer = MessageBox.Show(
                "سکانس همین الان باز است.\n\nبا ادامه، سکانس بسته می‌شود (دانلودهای در حال انجام متوقف می‌شود و بعداً ادامه پیدا می‌کند). ادامه می‌دهید؟",
                "Lorvedex",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return answer == MessageBoxResult.Yes;
        }

        private void ShowDone(string? note)
        {
            if (_mode == SetupMode.Uninstall)
            {
                DoneTitle.Text = "سکانس حذف شد";
                DoneSub.Text = "بازی‌ها، دانلودها و تنظیمات شما سر جایشان ماند.";
                DoneSub.Visibility = Visibility.Visible;
                DoneCard.Visibility = Visibility.Collapsed;
                LaunchBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Only install reaches this branch, because update returns before ShowDone, so the
                // payload is present.
                DoneVersion.Text = _payload!.Manifest.Version;
                DoneFolder.Text = _installedFolder;
                DoneNote.Text = note ?? string.Empty;
                DoneNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
                LaunchBox.Visibility = _options.NoLaunch ? Visibility.Collapsed : Visibility.Visible;
            }

            Show(DonePage);
        }

        private void OnFinish(object sender, RoutedEventArgs e)
        {
            // Launches only after an install with the box checked, no /nolaunch and a recorded
            // folder; the launcher name comes from the manifest.
            if (_mode == SetupMode.Install && LaunchBox.IsChecked == true && !_options.NoLaunch && _installedFolder is not null)
            {
                SystemIntegration.StartAsUser(Path.Combine(_installedFolder, _payload!.Manifest.LauncherExe));
            }

            Close();
        }

        private void Show(UIElement page)
        {
            foreach (var p in new UIElement[] { WelcomePage, ProgressPage, DonePage, ErrorPage })
            {
                // One of the four pages ends up visible; passing any other element hides all four.
                p.Visibility = ReferenceEquals(p, page) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SetProgress(double fraction, string text)
        {
            ProgressText.Text = text;
            FillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                To = Math.Max(0.02, Math.Min(1d, fraction)),
                Duration = TimeSpan.FromMilliseconds(260),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }
    }
}
