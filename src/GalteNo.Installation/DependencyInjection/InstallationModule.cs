/*
 * Registers the installation services with the dependency-injection container, all as singletons,
 * so each resolves to one shared instance for the container's lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.Installation.Adapters;
using GalteNo.Installation.Translation;

namespace GalteNo.Installation.DependencyInjection;

public static class InstallationModule
{
    public static IServiceCollection AddInstallationModule(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSingleton<IDiskSpaceService, DiskSpaceService>();
        services.AddSingleton<IArchiveService, SharpCompressArchiveService>();
        services.AddSingleton<IInstallerDetectionService, InstallerDetectionService>();
        services.AddSingleton<IPrerequisiteWatcherService, PrerequisiteWatcherService>();
        services.AddSingleton<IPrerequisiteDetectionService, PrerequisiteDetectionService>();
        services.AddSingleton<IBrowserWatcherService, BrowserWatcherService>();
        // Three adapters share one interface; injecting IEnumerable<IInstallerAdapter> yields them
        // in this registration order with the generic fallback last, while a single
        // IInstallerAdapter resolves to the last one registered.
        services.AddSingleton<IInstallerAdapter, InnoSetupInstallerAdapter>();
        services.AddSingleton<IInstallerAdapter, MsiInstallerAdapter>();
        services.AddSingleton<IInstallerAdapter, GenericFallbackInstallerAdapter>();
        // InstallerProfileRegistry is registered by its concrete type only, so consumers must
        // depend on that class.
        services.AddSingleton<InstallerProfileRegistry>();
        services.AddSingleton<IInstallerEngine, InstallerEngine>();
        services.AddSingleton<IIsoMountService, PowerShellIsoMountService>();
        services.AddSingleton<IExecutableDiscoveryService, ExecutableDiscoveryService>();
        // The validator is registered once and both interfaces below resolve to that same instance
        // through factories; mapping each interface to the type directly would create separate
        // instances.
        services.AddSingleton<InstalledStateValidator>();
        services.AddSingleton<IPreLaunchValidator>(sp => sp.GetRequiredService<InstalledStateValidator>());
        services.AddSingleton<IInstalledGameStateChecker>(sp => sp.GetRequiredService<InstalledStateValidator>());
        services.AddSingleton<IGameLauncher, GameLauncher>();
        services.AddSingleton<IDesktopShortcutService, DesktopShortcutService>();
        services.AddSingleton<IInstallerShortcutCleaner, InstallerShortcutCleaner>();
        services.AddSingleton<IInstallerAudioControl, InstallerAudioControl>();
        services.AddSingleton<ITranslationEnvironmentCheckService, TranslationEnvironmentCheckService>();
        services.AddSingleton<ITranslationAgentController, TranslationAgentController>();
        services.AddSingleton<IRegisteredUninstallerLocator, RegisteredUninstallerLocator>();
        services.AddSingleton<IGameUninstallRunner, GameUninstallRunner>();

        return services;
    }
}
