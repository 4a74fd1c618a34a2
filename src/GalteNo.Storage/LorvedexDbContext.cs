/*
 * Defines the Entity Framework Core model for the app's local store. Each entity set is mapped to
 * its own named table with its key, its required columns and its indexes. The sets are internal,
 * so only code in this assembly, such as SettingsRepository, queries them. OnModelCreating builds
 * the model that the context uses, so changing a table name, key or unique index there changes the
 * schema the store expects.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

public sealed class LorvedexDbContext : DbContext
{
    public LorvedexDbContext(DbContextOptions<LorvedexDbContext> options)
        : base(options)
    {
    }
    /// <summary>
    /// Each expression-bodied property returns Set&lt;T&gt;() on every read, so the class keeps no
    /// fields of its own for the sets.
    /// </summary>
    internal DbSet<ContentCacheEntity> ContentCache => Set<ContentCacheEntity>();
    internal DbSet<ContentDetailCacheEntity> ContentDetailCache => Set<ContentDetailCacheEntity>();
    internal DbSet<AppConfigEntity> AppConfig => Set<AppConfigEntity>();
    internal DbSet<DownloadTaskEntity> DownloadTasks => Set<DownloadTaskEntity>();
    internal DbSet<SettingsEntity> Settings => Set<SettingsEntity>();
    internal DbSet<FavoriteEntity> Favorites => Set<FavoriteEntity>();
    internal DbSet<SyncStateEntity> SyncState => Set<SyncStateEntity>();
    internal DbSet<InstalledGameEntity> InstalledGames => Set<InstalledGameEntity>();
    internal DbSet<InstallationOperationEntity> InstallationOperations => Set<InstallationOperationEntity>();
    internal DbSet<GameTranslationProfileEntity> GameTranslationProfiles => Set<GameTranslationProfileEntity>();
    internal DbSet<TranslationSettingsEntity> TranslationSettings => Set<TranslationSettingsEntity>();
    internal DbSet<CachedTranslationEntity> CachedTranslations => Set<CachedTranslationEntity>();
    internal DbSet<GameGlossaryEntryEntity> GameGlossaryEntries => Set<GameGlossaryEntryEntity>();
    internal DbSet<ProviderUsageEntity> ProviderUsages => Set<ProviderUsageEntity>();
    internal DbSet<ImportedFontEntity> ImportedFonts => Set<ImportedFontEntity>();
    internal DbSet<AccountSessionEntity> AccountSessions => Set<AccountSessionEntity>();
    internal DbSet<PlaySessionEntity> PlaySessions => Set<PlaySessionEntity>();
    internal DbSet<NotificationEntity> Notifications => Set<NotificationEntity>();
    internal DbSet<KeyValueEntity> KeyValues => Set<KeyValueEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ContentCacheEntity>(entity =>
        {
            entity.ToTable("ContentCache");
            entity.HasKey(e => e.Id);
            // IsRequired makes Title and SummaryJson NOT NULL columns, so saving a row with either
            // left null fails at the database.
            entity.Property(e => e.Title).IsRequired();
            entity.Property(e => e.SummaryJson).IsRequired();
        });

        modelBuilder.Entity<ContentDetailCacheEntity>(entity =>
        {
            entity.ToTable("ContentDetailCache");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.DetailJson).IsRequired();
        });

        // AppConfig gets only a table name and a key; its other columns follow EF Core
        // conventions.
        modelBuilder.Entity<AppConfigEntity>(entity =>
        {
            entity.ToTable("AppConfig");
            entity.HasKey(e => e.Id);
        });

        modelBuilder.Entity<DownloadTaskEntity>(entity =>
        {
            entity.ToTable("DownloadTasks");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Url).IsRequired();
            entity.Property(e => e.DestinationDirectory).IsRequired();
            entity.Property(e => e.FileName).IsRequired();
            entity.Property(e => e.Status).IsRequired();
        });

        // SettingsRepository keeps a single row with Id 1 in this table; only DownloadFolder is
        // forced non-null here.
        modelBuilder.Entity<SettingsEntity>(entity =>
        {
            entity.ToTable("Settings");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.DownloadFolder).IsRequired();
        });

        modelBuilder.Entity<TranslationSettingsEntity>(entity =>
        {
            entity.ToTable("TranslationSettings");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FontFamilyId).IsRequired();
        });

        modelBuilder.Entity<AccountSessionEntity>(entity =>
        {
            // The table name is singular even though the set is named AccountSessions; the
            // database uses the name given here.
            entity.ToTable("AccountSession");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.ProtectedToken).IsRequired();
        });

        modelBuilder.Entity<PlaySessionEntity>(entity =>
        {
            entity.ToTable("PlaySessions");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.LaunchSource).IsRequired();
            // These are two separate non-unique indexes, so many play sessions may share a content
            // id or a start time, and each column is indexed on its own.
            entity.HasIndex(e => e.ContentId);
            entity.HasIndex(e => e.StartedAtUtc);
        });

        modelBuilder.Entity<KeyValueEntity>(entity =>
        {
            entity.ToTable("KeyValues");
            // The key is the Key string itself rather than a numeric id, so writing an existing
            // key must update that row instead of adding a new one.
            entity.HasKey(e => e.Key);
            entity.Property(e => e.Value).IsRequired();
        });

        modelBuilder.Entity<NotificationEntity>(entity =>
        {
            entity.ToTable("Notifications");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Title).IsRequired();
            entity.HasIndex(e => e.CreatedAtUtc);
        });

        modelBuilder.Entity<FavoriteEntity>(entity =>
        {
            entity.ToTable("Favorites");
            // ContentId is the primary key, so a content item can be a favorite at most once;
            // adding it again fails on save instead of creating a duplicate.
            entity.HasKey(e => e.ContentId);
        });

        modelBuilder.Entity<SyncStateEntity>(entity =>
        {
            entity.ToTable("SyncState");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Phase).IsRequired();
        });

        modelBuilder.Entity<InstalledGameEntity>(entity =>
        {
            entity.ToTable("InstalledGames");
            // ContentId is the key here too, so each content item has at most one installed-game
            // row.
            entity.HasKey(e => e.ContentId);
            entity.Property(e => e.InstallPath).IsRequired();
            entity.Property(e => e.ExecutablePath).IsRequired();
        });

        modelBuilder.Entity<InstallationOperationEntity>(entity =>
        {
            entity.ToTable("InstallationOperations");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.State).IsRequired();
            // The unique index allows one operation per ContentId and BoxTitle pair; for example,
            // content 42 may have operations for two different box titles, but a second row with
            // the same title is rejected on save.
            entity.HasIndex(e => new { e.ContentId, e.BoxTitle }).IsUnique();
        });

        // ImportedFonts gets only a table name and a key; its other columns follow EF Core
        // conventions.
        modelBuilder.Entity<ImportedFontEntity>(entity =>
        {
            entity.ToTable("ImportedFonts");
            entity.HasKey(e => e.Id);
        });

        modelBuilder.Entity<CachedTranslationEntity>(entity =>
        {
            entity.ToTable("CachedTranslations");
            // The four-part composite key allows one cached translation per content item, source
            // language, target language and text hash, so the same text hash can still be cached
            // separately for each language pair or content item.
            entity.HasKey(e => new { e.ContentId, e.SourceLanguage, e.TargetLanguage, e.TextHash });
            // The index leads with ContentId, so the rows of one content item can be found
            // together and ordered by UsageCount.
            entity.HasIndex(e => new { e.ContentId, e.UsageCount });
            entity.HasIndex(e => e.SyncedAtUtc);
        });

        modelBuilder.Entity<ProviderUsageEntity>(entity =>
        {
            entity.ToTable("ProviderUsages");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.ProviderId).IsRequired();
            entity.Property(e => e.Month).IsRequired();
            // The database allows at most one usage row per provider and month, so recording more
            // usage for a month that already has a row must update that row.
            entity.HasIndex(e => new { e.ProviderId, e.Month }).IsUnique();
        });

        modelBuilder.Entity<GameGlossaryEntryEntity>(entity =>
        {
            entity.ToTable("GameGlossaryEntries");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.TermKey).IsRequired();
            entity.Property(e => e.Term).IsRequired();
            entity.Property(e => e.Translation).IsRequired();
            // Uniqueness is on TermKey within each ContentId, not on Term or Translation.
            entity.HasIndex(e => new { e.ContentId, e.TermKey }).IsUnique();
        });

        modelBuilder.Entity<GameTranslationProfileEntity>(entity =>
        {
            entity.ToTable("GameTranslationProfiles");
            // ContentId is the key, so each content item has at most one translation profile.
            entity.HasKey(e => e.ContentId);
            entity.Property(e => e.SourceLanguage).IsRequired();
            entity.Property(e => e.TargetLanguage).IsRequired();
        });
    }
}
