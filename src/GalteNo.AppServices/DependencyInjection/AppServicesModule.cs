using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalteNo.AppServices.DependencyInjection;

public static class AppServicesModule
{
    /// <summary>
    /// Registers the launcher's services, all singletons: most hold state, timers or event
    /// subscriptions. INotificationService and IAppMessenger come from the launcher itself.
    /// </summary>
    public static IServiceCollection AddAppServicesModule(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(TimeProvider.System);

        // These two take a plain HttpClient; a named client keeps them singletons.
        services.AddHttpClient(nameof(ConnectivityService));
        services.AddHttpClient(nameof(ImageCacheService));
        services.AddHttpClient(DownloadStatsReporter.ClientName);
        services.AddSingleton<IConnectivityService>(sp => ActivatorUtilities.CreateInstance<ConnectivityService>(
            sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(ConnectivityService))));
        services.AddSingleton<IImageCacheService>(sp => ActivatorUtilities.CreateInstance<ImageCacheService>(
            sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(ImageCacheService))));
        services.AddSingleton<IDownloadStatsReporter, DownloadStatsReporter>();

        services.AddSingleton<IAccountSessionService, AccountSessionService>();
        services.AddSingleton<IAccountSignInService, AccountSignInService>();
        services.AddSingleton<IAppearanceService, AppearanceService>();
        services.AddSingleton<ILauncherPreferencesService, LauncherPreferencesService>();
        services.AddSingleton<IChartPreferences, ChartPreferencesService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IFirstRunService, FirstRunService>();
        services.AddSingleton<ILorvedexAppsMigration, LorvedexAppsMigration>();

        services.AddSingleton<IAttentionCenterService, AttentionCenterService>();
        services.AddSingleton<IDashboardService, DashboardService>();
        services.AddSingleton<ICollectionsSyncService, CollectionsSyncService>();
        services.AddSingleton<ISiteLibraryService, SiteLibraryService>();
        services.AddSingleton<ISiteNotificationSync, SiteNotificationSync>();
        services.AddSingleton<IPlaytimeSyncService, PlaytimeSyncService>();
        services.AddSingleton<IFavoritesService, FavoritesService>();
        services.AddSingleton<IContentDetailService, ContentDetailService>();
        services.AddSingleton<ILightContentSyncService, LightContentSyncService>();

        services.AddSingleton<IDownloadManagerService, DownloadManagerService>();
        services.AddSingleton<IDownloadOrchestrator, DownloadOrchestrator>();
        services.AddSingleton<IDownloadFoldersService, DownloadFoldersService>();
        services.AddSingleton<IDownloadAutomationService, DownloadAutomationService>();
        services.AddSingleton<IGameActivity, GameActivity>();
        services.AddSingleton<IEntitledDownloadService, EntitledDownloadService>();

        services.AddSingleton<IGameLifecycleService, GameLifecycleService>();
        services.AddSingleton<IInstallationRecoveryService, InstallationRecoveryService>();
        services.AddSingleton<IInstallHealthService, InstallHealthService>();
        services.AddSingleton<IUninstallService, UninstallService>();
        services.AddSingleton<IShortcutPreferenceService, ShortcutPreferenceService>();
        services.AddSingleton<IExternalGameService, ExternalGameService>();
        services.AddSingleton<IGameWebStateService, GameWebStateService>();
        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<ILibraryFoldersService, LibraryFoldersService>();
        services.AddSingleton<IMyGamesStateService, MyGamesStateService>();
        services.AddSingleton<IMyGameDetailsService, MyGameDetailsService>();
        services.AddSingleton<IPlaySessionService, PlaySessionService>();
        services.AddSingleton<IProcessInspector, SystemProcessInspector>();

        services.AddSingleton<INotificationCenter, NotificationCenter>();
        services.AddSingleton<INotificationPreferences, NotificationPreferencesService>();
        services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
        services.AddSingleton<IHardwareBenchmarkMatcher, HardwareBenchmarkMatcher>();

        services.AddSingleton<IGameAtmosphereService, GameAtmosphereService>();
        services.AddSingleton<IGameGlossaryService, GameGlossaryService>();
        services.AddSingleton<IProviderUsageService, ProviderUsageService>();
        services.AddSingleton<TranslationCacheSync>();
        services.AddSingleton<ITranslatorFeature, TranslatorFeature>();
        services.AddSingleton<IImportedFontService, ImportedFontService>();
        services.AddSingleton<ITranslationMemoryService, TranslationMemoryService>();
        services.AddSingleton<ITranslationSharingService, TranslationSharingService>();
        services.AddSingleton<IOrphanedTranslationAgentService, OrphanedTranslationAgentService>();
        services.AddHostedService<AgentFlushSubscribers>();

        services.AddSingleton<ITranslationSessionService, TranslationSessionService>();
        services.AddSingleton<ITranslationSettingsService, TranslationSettingsService>();
        services.AddSingleton<IGameTranslationProfileService, GameTranslationProfileService>();
        services.AddSingleton<IAtmosphereAsker, AgentAtmosphereAsker>();
        services.AddSingleton<IMyGamesPreferencesService, MyGamesPreferencesService>();
        services.AddSingleton<IGameUpdateService, GameUpdateService>();
        services.AddSingleton<IAccountBadgesService, AccountBadgesService>();
        services.AddSingleton<IAccountProfileService, AccountProfileService>();
        services.AddSingleton<IGameMoveService, GameMoveService>();
        services.AddSingleton<IGameShortcutService, GameShortcutService>();
        services.AddHttpClient(LauncherUpdateService.ClientName);
        services.AddSingleton<ILauncherUpdateService, LauncherUpdateService>();

        return services;
    }

    /// <summary>
    /// The glossary, usage and cache services take the agent's flushes through events they
    /// subscribe to when created; creating them when the host starts means no flush is lost.
    /// </summary>
    private sealed class AgentFlushSubscribers : IHostedService
    {
        public AgentFlushSubscribers(IGameGlossaryService glossary, IProviderUsageService usage, TranslationCacheSync cache)
        {
        }

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
