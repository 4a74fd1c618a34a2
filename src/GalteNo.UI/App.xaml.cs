using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GalteNo.Api.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.AppServices.DependencyInjection;
using GalteNo.Common.Layout;
using GalteNo.Domain.Account;
using GalteNo.Domain.Playtime;
using GalteNo.Download.Aria2;
using GalteNo.Download.DependencyInjection;
using GalteNo.Infrastructure.DependencyInjection;
using GalteNo.Infrastructure.PublisherConfig;
using GalteNo.Installation;
using GalteNo.Installation.DependencyInjection;
using GalteNo.Installation.Logging;
using GalteNo.Storage.DependencyInjection;
using GalteNo.UI.Behaviors;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Appearance;

namespace GalteNo.UI;

public partial class App : System.Windows.Application
{
    private IHost? _host;

    /// <summary>
    /// How long the splash stays on screen before yielding to the UI, so it's actually
    /// experienced (it also masks the one-off services/migration cost it doesn't drive).
    /// </summary>
    private static readonly TimeSpan SplashMinimum = TimeSpan.FromSeconds(4.5);

    /// <summary>Ensures only one instance owns the account process; a second launch hands off and exits.</summary>
    private SingleInstanceCoordinator? _singleInstance;

    /// <summary>
    /// Guards <see cref="OnDispatcherUnhandledException"/> against re-entry: presenting the dialog
    /// pumps the dispatcher, and an exception raised while the dialog is up must not be presented
    /// a second time on top of it.
    /// </summary>
    private bool _showingUnhandled;

    /// <summary>The application's service provider, or null before the host is built.</summary>
    public IServiceProvider? Services => _host?.Services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Refreshing installers/launchers after a payload swap: run the bundled host and exit —
        // before any single-instance/host work.
        if (e.Args.Length >= 2 && e.Args[0] == "--install-host")
        {
            Shutdown(InstallHostEntry.Run(e.Args[1]));
            return;
        }

        // Pin the process AppUserModelID first so the taskbar/jump list show the app's own identity.
        BrandIcons.SetProcessIdentity();

        // Rounded context-menus/tooltips, app-wide.
        RoundedClips.Install();

        _singleInstance = new SingleInstanceCoordinator();
        if (!_singleInstance.IsFirstInstance)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which Shutdown and the
            // theme/splash work below require. If forwarding fails, this instance carries on as a
            // normal launch even though it is not the first.
            if (await SingleInstanceCoordinator.TryForwardToExistingInstanceAsync(e.Args).ConfigureAwait(true))
            {
                // The coordinator is disposed before Shutdown so the handed-off process releases
                // its hold at once instead of waiting for OnExit.
                _singleInstance.Dispose();
                Shutdown();
                return;
            }
        }

        // Derive the startup theme from the last persisted choice and paint the window in it immediately
        // — before the heavy startup below — so the window opens on the user's theme instead of flashing
        // the built-in defaults and only switching mid-load.
        var early = ThemePalettes.ResolveEarly();
        ThemePalettes.Install(early);
        BrandIcons.Set(early);
        // Pin the same backdrop the window declares (Mica, explicit).
        ApplicationThemeManager.Apply(
            early == EffectiveTheme.Light ? ApplicationTheme.Light : ApplicationTheme.Dark,
            Wpf.Ui.Controls.WindowBackdropType.Mica,
            updateAccent: true);
        ThemeManager.EarlyApplied = early;

        // A splash is up while the host builds and the startup chores run; the bar advances
        // with real checkpoints along the way.
        var splash = new SplashWindow();
        splash.Show();
        var splashShownAt = Stopwatch.GetTimestamp();
        // Committed to the screen now — this is the earliest feedback there is, ahead of the host
        // build below.
        splash.FlushRender();
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Build the host off the UI thread so the splash keeps painting.
        _host = await Task.Run(() => Host.CreateDefaultBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration(config =>
            {
                // Settings are read from the data directory, not the content root;
                // appsettings.json there is required, so a missing file makes Build throw outside
                // the try below.
                config.SetBasePath(AppLayout.DataDirectory);
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);
                // Added after appsettings.json, so any key in the override file wins over the same
                // key there.
                config.AddJsonFile(PublisherConfigPaths.OverrideFilePath,
                    optional: true, reloadOnChange: false);
            })
            .ConfigureServices((context, services) =>
            {
                services.AddSingleton<ILoggerProvider>(
                    new FileLoggerProvider("app"));
                services.AddApiModule(context.Configuration);
                services.AddDownloadModule(context.Configuration);
                services.AddInstallationModule(context.Configuration);
                services.AddStorageModule(context.Configuration);
                services.AddAppServicesModule(context.Configuration);
                services.AddInfrastructureModule(context.Configuration);
                services.AddSingleton<INavigationService, NavigationService>();
                // Notifications presenter (toast + tray); MainWindow starts it after the dispatcher is up.
                services.AddSingleton<INotificationService, NotificationService>();
                services.AddSingleton<NotificationPresenter>();
                services.AddSingleton<TrayMenuService>();
                // Forwards to the NotificationPresenter singleton so INotificationUi and
                // NotificationPresenter resolve to one object, not two presenters.
                services.AddSingleton<INotificationUi>(sp => sp.GetRequiredService<NotificationPresenter>());
                services.AddSingleton<NotificationBellViewModel>();
                services.AddSingleton<AttentionCenterViewModel>();
                services.AddSingleton<NotificationSettingsViewModel>();
                services.AddSingleton<AboutViewModel>();
                services.AddSingleton<IAppMessenger, AppMessenger>();
                services.AddSingleton<IHardwareComparisonDialogService, HardwareComparisonDialogService>();
                services.AddSingleton<IDownloadSettingsDialogService, DownloadSettingsDialogService>();
                services.AddSingleton<IUninstallConfirmationDialogService, UninstallConfirmationDialogService>();
                services.AddSingleton<IAccountDialogService, AccountDialogService>();
                services.AddSingleton<IThemeManager, ThemeManager>();
                services.AddSingleton<IStartupRegistration, StartupRegistration>();
                services.AddSingleton<AppearanceSettingsViewModel>();
                services.AddSingleton<SidebarProfileViewModel>();
                services.AddSingleton<IFilePickerService, FilePickerService>();
                services.AddSingleton<IExternalGameDialogService, ExternalGameDialogService>();
                services.AddSingleton<AccountStatusViewModel>();
                services.AddSingleton<ITranslationGuidanceDialogService, TranslationGuidanceDialogService>();
                services.AddSingleton<IVerifyDownloadDialogService, VerifyDownloadDialogService>();
                services.AddSingleton<IInstallCheckDialogService, InstallCheckDialogService>();
                services.AddSingleton<IGameLocationDialogService, GameLocationDialogService>();
                services.AddSingleton<LibraryFoldersViewModel>();
                services.AddSingleton<AppsStorageViewModel>();
                services.AddSingleton<DownloadFoldersViewModel>();
                services.AddTransient<TicketsViewModel>();
                services.AddSingleton<FirstRunPrerequisites>();
                services.AddSingleton<HardwareComparisonFactory>();
                services.AddSingleton<IGameLaunchActions, GameLaunchActions>();
                services.AddSingleton<IGameManagementActions, GameManagementActions>();
                services.AddSingleton<MainWindow>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<IBigPictureMode, BigPictureMode>();
                services.AddSingleton<BigPictureViewModel>();
                services.AddTransient<DashboardListViewModel>();
                services.AddSingleton<WebShellViewModel>();
                services.AddSingleton<DashboardViewModel>();
                services.AddSingleton<InstallationViewModel>();
                services.AddSingleton<DownloadAutomationViewModel>();
                services.AddSingleton<DownloadsViewModel>();
                services.AddSingleton<TranslationSettingsViewModel>();
                services.AddSingleton<SettingsViewModel>();
                services.AddSingleton<MyGamesViewModel>();
                services.AddTransient<MyGameDetailViewModel>();
                services.AddTransient<GameActivityViewModel>();
                services.AddTransient<FirstRunWindow>();
                services.AddTransient<FirstRunViewModel>();
            })
            .Build()).ConfigureAwait(true);

        // base.OnStartup runs only after the host is built, so Startup handlers see Services; the
        // install-host and forwarded-launch paths return before it and never raise Startup.
        base.OnStartup(e);
        splash.SetProgress(0.25); // host built, configured, logging wired

        try
        {
            // Every failure from here to the end of this block is shown as a local-database
            // startup error and ends the process with -1, except the theme and account steps,
            // which have their own catch.
            await _host.StartAsync();

            // Storage is migrated before any service below reads the local database.
            await _host.Services.MigrateStorageAsync();
            splash.SetProgress(0.45);

            // Fabricate the install rows of any client that installed/updated/uninstalled while
            // the app wasn't in a position to see it.
            await _host.Services.GetRequiredService<IInstallationRecoveryService>().RunAsync();

            // The local statistics ledger.
            await _host.Services.GetRequiredService<IPlaySessionService>().InitializeAsync();

            _host.Services.GetRequiredService<IDownloadAutomationService>().Start();

            splash.SetProgress(0.62); // services started, automation wired
            try
            {
                // The returned values are unused; these calls only initialise the appearance and
                // preference state the theme manager expects to already be in place.
                _ = await _host.Services.GetRequiredService<IAppearanceService>().GetModeAsync();
                _ = await _host.Services.GetRequiredService<ILauncherPreferencesService>().GetAsync();
                _host.Services.GetRequiredService<IThemeManager>().Initialize();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Theme could not be applied: {ex.GetType().Name}: {ex.Message}");
            }

            // Local notification preferences: reading them queries the local database, so a
            // corrupted store lands in the startup-failure handler below.
            await _host.Services.GetRequiredService<INotificationPreferences>().LoadAsync();

            // The chart preferences: a local-DB read like the one above, for the same reason.
            await _host.Services.GetRequiredService<IChartPreferences>().LoadAsync();

            // Hydrate the notification center before any window loads.
            await _host.Services.GetRequiredService<INotificationCenter>().InitializeAsync();

            splash.SetProgress(0.78);
            // Fail safe before a potentially delayed authenticated request.
            try
            {
                // A failed account load only traces a warning; the account state then decides
                // below whether the saved start page is used.
                await _host.Services.GetRequiredService<IAccountSessionService>().InitializeAsync();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Account session could not be loaded: {ex.GetType().Name}");
            }

            // Fire-and-forget: the sync is not awaited, so its faults do not reach the
            // startup-failure handler.
            _ = _host.Services.GetRequiredService<ILightContentSyncService>().RunAsync();
            _host.Services.GetRequiredService<IConnectivityService>().Start();
            _host.Services.GetRequiredService<IOrphanedTranslationAgentService>().Begin();
            await _host.Services.GetRequiredService<ILorvedexAppsMigration>().RunAsync();
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageModal.Show("GalteNo", "خطا در راه\u200Cاندازی برنامه (پایگاه\u200Cداده\u200Cی محلی):" + Environment.NewLine + ex.Message, MessageKind.Error, "باشه");
            Shutdown(-1);
            return;
        }

        if (!_host.Services.GetRequiredService<IFirstRunService>().IsConfigured)
        {
            // Minimum splash period on the first-run branch too.
            await EnsureSplashMinimumAsync();
            // First launch: the user picks a data folder before the main window appears.
            var firstRun = _host.Services.GetRequiredService<FirstRunWindow>();
            // MainWindow is set before the splash closes so closing the last visible window does
            // not count as the app having no main window.
            MainWindow = firstRun;
            firstRun.Show();
            splash.Close();
            return;
        }

        splash.SetStatus("در حال بارگذاری…");
        splash.SetProgress(0.9);
        splash.FlushRender();

        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        _host.Services.GetRequiredService<NotificationPresenter>().Start();
        // Captured by the Activated handler below, so the throttle state lasts as long as the
        // window. DateTime.MinValue makes the first activation always sync.
        var lastActivationSync = DateTime.MinValue;
        mainWindow.Activated += (_, _) =>
        {
            // Throttle: activations within 20 seconds of the last sync reuse its work.
            if (DateTime.UtcNow - lastActivationSync < TimeSpan.FromSeconds(20)) return;
            lastActivationSync = DateTime.UtcNow;
            // The refresh runs off the UI thread and is not awaited, so activation never blocks on
            // the network; a fault in it is not observed.
            _ = Task.Run(async () =>
            {
                await _host.Services.GetRequiredService<ISiteLibraryService>().RefreshAsync();
                await _host.Services.GetRequiredService<ICollectionsSyncService>().SyncAsync();
            });
        };
        _host.Services.GetRequiredService<ISiteNotificationSync>().Start();
        // The returned task is discarded, like the other background starts here.
        _host.Services.GetRequiredService<ISiteLibraryService>().StartAsync();
        _host.Services.GetRequiredService<ICollectionsSyncService>().Start();
        _host.Services.GetRequiredService<IPlaytimeSyncService>().Start();
        _host.Services.GetRequiredService<ILauncherUpdateService>().Start();
        // A shortcut launch or --tray start skips the splash minimum and never shows the window;
        // the tray or a forwarded message brings it up later.
        var launchShortcutRequested = TryParseLaunchGameContentId(e.Args, out var shortcutContentId);
        var startHidden = e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
        // Keep the splash until it has met its minimum period.
        if (!launchShortcutRequested && !startHidden)
            await EnsureSplashMinimumAsync();

        if (!launchShortcutRequested && !startHidden)
        {
            mainWindow.Show();
        }

        // First-run prerequisites — offered a while after the window is up, on the dispatcher.
        // Failures are handled inside the offer.
        if (!launchShortcutRequested && !startHidden)
            _ = Task.Run(async () =>
            {
                // Waits 12 seconds so the offer appears after the window has settled;
                // Dispatcher.InvokeAsync puts the dialog on the UI thread.
                await Task.Delay(TimeSpan.FromSeconds(12));
                await Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _host.Services.GetRequiredService<FirstRunPrerequisites>().OfferAsync();
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        Trace.TraceWarning($"The first-run prerequisite offer failed: {ex.Message}");
                    }
                });
            });

        // The saved start page only applies to a loaded account; any other state falls back to
        // "Home", which, like any unlisted value, triggers no navigation.
        var startPage = _host.Services.GetRequiredService<IAccountSessionService>().State == AccountState.SignedIn
            ? _host.Services.GetRequiredService<ILauncherPreferencesService>().Current.StartPage
            : "Home";
        switch (startPage)
        {
            case "Dashboard":
                _host.Services.GetRequiredService<INavigationService>().NavigateToDashboard();
                break;
            case "InstalledGames":
                _host.Services.GetRequiredService<INavigationService>().NavigateToInstalledGames();
                break;
        }

        // Big Picture at start, as the appearance setting asks ("Remember": as it was left); like
        // the start page, for a signed-in account only.
        if (_host.Services.GetRequiredService<IAccountSessionService>().State == AccountState.SignedIn
            && _host.Services.GetRequiredService<ILauncherPreferencesService>().Current is { BigPictureStart: "Always" } or { BigPictureStart: "Remember", BigPictureWasActive: true })
            _host.Services.GetRequiredService<IBigPictureMode>().Enter();

        // The start page is ready to display — close the splash before the deep-link launch below.
        splash.Close();

        // Tell the launcher-update service the shell is visibly up.
        _host.Services.GetRequiredService<ILauncherUpdateService>().ReportStarted();

        // Messages forwarded by a second instance: a launch-game shortcut starts that game,
        // anything else brings the main window back from the tray.
        _singleInstance.StartListening(message =>
            Dispatcher.InvokeAsync(async () =>
            {
                // The message is split on spaces into arguments, so an id given with the flag as
                // "--launch-game=42" is read back as 42.
                if (TryParseLaunchGameContentId(message.Split(' ', StringSplitOptions.RemoveEmptyEntries), out var forwardedContentId))
                    await LaunchGameFromShortcutAsync(forwardedContentId).ConfigureAwait(true);
                else
                    mainWindow.RestoreFromTray();
            }));

        // A direct `--launch-game=<id>` argument launches that game once startup has finished.
        if (launchShortcutRequested)
            await LaunchGameFromShortcutAsync(shortcutContentId).ConfigureAwait(true);

        // Idles past the splash's minimum period, then fills the bar and gives it a moment,
        // so the splash is actually seen rather than vanishing under a fast launch.
        async Task EnsureSplashMinimumAsync()
        {
            // Example: if 3 s have passed since the splash was shown, 1.5 s more is waited; past
            // 4.5 s there is no wait. Either way the bar fills and stays 260 ms.
            var remaining = SplashMinimum - Stopwatch.GetElapsedTime(splashShownAt);
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining);
            splash.SetProgress(1d);
            await Task.Delay(260);
        }
    }

    /// <summary>
    /// Launches the game a shortcut asked for; a failure is reported to the user instead of
    /// ending the process.
    /// </summary>
    private async Task LaunchGameFromShortcutAsync(int contentId)
    {
        // Messages can arrive after shutdown has begun; without a host there is nothing to launch
        // with.
        if (_host is null)
            return;
        try
        {
            var result = await _host.Services.GetRequiredService<ILibraryService>()
                .PlayAsync(contentId, PlayLaunchSource.Shortcut);
            // A failed result goes to a notification; only a thrown exception opens the modal
            // below.
            if (result.IsFailure)
                _host.Services.GetRequiredService<INotificationService>().ShowLaunchError($"بازی #{contentId}", result.Error.Message);
        }
        catch (Exception ex)
        {
            MessageModal.Show("GalteNo", "اجرای بازی از طریق میان‌بر با خطا مواجه شد:" + Environment.NewLine + ex.Message, MessageKind.Warning, "باشه");
        }
    }

    /// <summary>A hover card has just been shown: its genres are fetched now, once per game.</summary>
    private void OnHoverInfoLoaded(object sender, RoutedEventArgs e) =>
        _ = (((FrameworkElement)sender).DataContext as GameHoverInfo)?.EnsureLoadedAsync();

    /// <summary>
    /// Pulls a "--launch-game=&lt;id&gt;" content id out of the launcher arguments.
    /// </summary>
    private static bool TryParseLaunchGameContentId(string[] args, out int contentId)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith("--launch-game=", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first parsable value counts; "--launch-game=abc" is skipped and a later
            // valid argument can still match. Without a match contentId is 0.
            if (int.TryParse(arg.AsSpan("--launch-game=".Length), out contentId))
                return true;
        }
        contentId = 0;
        return false;
    }

    /// <summary>
    /// The host is stopped synchronously, so base.OnExit runs only after the host has stopped
    /// and been disposed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // GetService, not GetRequiredService, so exit still proceeds if the aria2 manager is
            // not registered; it is stopped before the host shuts down.
            _host.Services.GetService<IAria2ProcessManager>()?.Stop();
            Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Last-resort handler for exceptions escaping to the dispatcher:
    /// <list type="number">
    /// <item><description>
    /// <b>One outcome.</b> <c>Handled</c> is set and the app keeps running.
    /// </description></item>
    /// <item><description>
    /// <b>One presentation.</b> A single modal error with the real failure; a re-entrant
    /// fault while it is shown is not presented again on top of it.
    /// </description></item>
    /// </list>
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // Handled is set before the re-entry check so a nested fault is also swallowed rather than
        // ending the process.
        args.Handled = true;
        if (_showingUnhandled) return;
        _showingUnhandled = true;
        try
        {
            MessageModal.Show(
                "GalteNo",
                $"خطای پیش‌بینی‌نشده:{Environment.NewLine}{args.Exception}",
                MessageKind.Error,
                "باشه");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Windows.Markup.XamlParseException)
        {
            // The dialog itself could not be shown (for example a resource load/parse fault);
            // trace it instead.
            Trace.TraceError($"Could not show the unhandled-error message: {ex}");
        }
        finally
        {
            // Reset in finally so a later, separate fault can be shown again after this dialog
            // closes or fails.
            _showingUnhandled = false;
        }
    }
}
