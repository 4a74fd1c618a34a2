using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalteNo.Common.Security;

namespace GalteNo.Storage.DependencyInjection;

public static class StorageModule
{
    public static IServiceCollection AddStorageModule(this IServiceCollection services, IConfiguration configuration)
    {
        // Singleton lifetime so the singleton repositories below can take the factory and create a
        // short-lived context for each call.
        services.AddDbContextFactory<LorvedexDbContext>(options => options.UseSqlite($"Data Source={StoragePaths.DatabasePath}"), ServiceLifetime.Singleton);

        services.AddSingleton<IContentCacheRepository, ContentCacheRepository>();
        services.AddSingleton<IContentDetailCacheRepository, ContentDetailCacheRepository>();
        services.AddSingleton<IDownloadTaskRepository, DownloadTaskRepository>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<IFavoriteRepository, FavoriteRepository>();
        services.AddSingleton<IPlaySessionRepository, PlaySessionRepository>();
        services.AddSingleton<INotificationRepository, NotificationRepository>();

        services.AddSingleton<IKeyValueRepository, KeyValueRepository>();
        services.AddSingleton<ISyncStateRepository, SyncStateRepository>();
        services.AddSingleton<IAppConfigRepository, AppConfigRepository>();
        services.AddSingleton<IInstalledGameRepository, InstalledGameRepository>();
        services.AddSingleton<IInstallationOperationRepository, InstallationOperationRepository>();
        services.AddSingleton<IGameTranslationProfileRepository, GameTranslationProfileRepository>();
        services.AddSingleton<ITranslationSettingsRepository, TranslationSettingsRepository>();
        services.AddSingleton<IGameGlossaryRepository, GameGlossaryRepository>();
        services.AddSingleton<IProviderUsageRepository, ProviderUsageRepository>();
        services.AddSingleton<IImportedFontRepository, ImportedFontRepository>();

        // The DPAPI protector backs the encrypted session ticket.
        services.TryAddSingleton<ISecretProtector, DpapiSecretProtector>();

        services.AddSingleton<IAccountSessionRepository, AccountSessionRepository>();

        // The cache shares the DbContextFactory registered above, so translations
        // and the rest of the store live in one database.
        services.AddSingleton<ITranslationCacheRepository>(sp => new TranslationCacheRepository(
            StoragePaths.TranslationCacheFolder,
            sp.GetRequiredService<IDbContextFactory<LorvedexDbContext>>()));

        return services;
    }

    // Creates the database file and brings its schema up to the current model.
    // Safe on every start: a no-op once the schema is current.
    public static async Task MigrateStorageAsync(this IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
    {
        var factory = serviceProvider.GetRequiredService<IDbContextFactory<LorvedexDbContext>>();
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Migration has to finish before the legacy pass, which reads TranslationSettings.
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);

        // Upgrade legacy data written before secrets were DPAPI-encrypted: encrypt in place, once.
        var protector = serviceProvider.GetRequiredService<ISecretProtector>();
        await ProtectLegacySecretsAsync(db, protector, cancellationToken).ConfigureAwait(false);
    }

    // Encrypts the API key left in the settings row by an older build. Idempotent: a key already
    // protected is left alone.
    internal static async Task ProtectLegacySecretsAsync(LorvedexDbContext db, ISecretProtector protector, CancellationToken cancellationToken = default)
    {
        var settings = await db.TranslationSettings.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // Nothing to do when there is no settings row, the key is blank, or it is already
        // protected. This check is what lets every start run the pass safely.
        if (settings is null || string.IsNullOrWhiteSpace(settings.ApiKey) || protector.IsProtected(settings.ApiKey))
            return;

        settings.ApiKey = protector.Protect(settings.ApiKey);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
