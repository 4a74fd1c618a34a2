/*
 * Stores the launcher's local state through EF Core. It keeps one encrypted account session row,
 * one app-configuration row holding preferences and raw JSON settings, and caches of content
 * summaries and details serialized with System.Text.Json. Each method that touches the database
 * opens its own short-lived context from the injected factory, does one read or write, and
 * disposes it. The repositories therefore carry nothing between calls except the factory and, for
 * sessions, the secret protector. The single-row tables are always addressed by id 1. The
 * configuration row is created on demand by whichever method reaches it first, reads included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GalteNo.Common.Security;
using GalteNo.Domain.Account;
using GalteNo.Domain.Appearance;
using GalteNo.Domain.Content;
using GalteNo.Domain.Library;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage
{
    /// <summary>
    /// Keeps at most one signed-in session, at row id 1, with the token encrypted by the protector
    /// and the other fields stored as given.
    /// </summary>
    internal sealed class AccountSessionRepository : IAccountSessionRepository
    {
        /// <summary>
        /// GetAsync, SaveAsync and ClearAsync all target this id, so this class never reads or
        /// writes any other row.
        /// </summary>
        private const int SingletonRowId = 1;

        private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;
        private readonly ISecretProtector _protector;

        public AccountSessionRepository(
            IDbContextFactory<LorvedexDbContext> dbContextFactory,
            ISecretProtector protector)
        {
            _dbContextFactory = dbContextFactory;
            _protector = protector;
        }

        public async Task<AccountSession?> GetAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // The query is read-only, so tracking is turned off; nothing from this context is
            // saved.
            var entity = await db.AccountSessions.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
                .ConfigureAwait(false);

            // A missing row, or a token the protector does not recognise as protected, reads as
            // "no session" instead of throwing, so callers see the user as signed out.
            if (entity is null || !_protector.IsProtected(entity.ProtectedToken))
            {
                return null;
            }

            var token = _protector.Unprotect(entity.ProtectedToken);
            // An empty result from Unprotect is also treated as no session, so an AccountSession
            // is never built with an empty token.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // SpecifyKind relabels the stored value as UTC without moving its ticks, for example
            // 12:00 stays 12:00. Later comparisons against UTC times then treat it as UTC rather
            // than local.
            var expiresAt = DateTime.SpecifyKind(entity.ExpiresAtUtc, DateTimeKind.Utc);
            return new AccountSession(token, entity.UserId, entity.Mobile, expiresAt);
        }

        /// <summary>
        /// Works as an upsert. The query is tracked, unlike GetAsync, so edits to an existing row
        /// are picked up by SaveChangesAsync.
        /// </summary>
        public async Task SaveAsync(AccountSession session, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(session);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await db.AccountSessions
                .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
                .ConfigureAwait(false);

            if (entity is null)
            {
                // Only reached on the first save, or after ClearAsync removed the row; the fixed
                // id keeps the table to a single row.
                entity = new AccountSessionEntity { Id = SingletonRowId };
                db.AccountSessions.Add(entity);
            }

            // Only the token is protected before storage. UserId, Mobile and the expiry are
            // written in plain form.
            entity.ProtectedToken = _protector.Protect(session.Token);
            entity.UserId = session.UserId;
            entity.Mobile = session.Mobile;
            entity.ExpiresAtUtc = session.ExpiresAtUtc;
            // Records when the session was written, separate from the expiry supplied by the
            // caller.
            entity.SavedAtUtc = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task ClearAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Deletes in the database without loading the entity; if the row is already gone, this
            // does nothing.
            await db.AccountSessions
                .Where(e => e.Id == SingletonRowId)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads and writes the fields of one configuration row, id 1. Every method goes through
    /// GetOrCreateRowAsync, so even a getter on a fresh database inserts that row before returning
    /// defaults.
    /// </summary>
    internal sealed class AppConfigRepository : IAppConfigRepository
    {
        private const int SingletonRowId = 1;

        private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

        public AppConfigRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Returns false on a fresh database, because GetOrCreateRowAsync creates the row with this
        /// flag unset.
        /// </summary>
        public async Task<bool> IsFirstRunCompletedAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.IsFirstRunCompleted;
        }

        public async Task MarkFirstRunCompletedAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.IsFirstRunCompleted = true;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Null until SetLastContentSyncAtAsync has been called once; the value is returned exactly
        /// as stored.
        /// </summary>
        public async Task<DateTime?> GetLastContentSyncAtAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.LastContentSyncAtUtc;
        }

        public async Task SetLastContentSyncAtAsync(DateTime utcTimestamp, CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.LastContentSyncAtUtc = utcTimestamp;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Each null column falls back on its own to the matching field of
        /// MyGamesPreferences.Default. A row with a stored filter but a null sort yields the stored
        /// filter plus the default sort.
        /// </summary>
        public async Task<MyGamesPreferences> GetMyGamesPreferencesAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            var defaults = MyGamesPreferences.Default;
            return new MyGamesPreferences(
                entity.MyGamesFilter ?? defaults.Filter,
                entity.MyGamesSort ?? defaults.Sort,
                entity.MyGamesView ?? defaults.View);
        }

        /// <summary>
        /// Overwrites all three columns together, so the stored triple always comes from one
        /// preferences object.
        /// </summary>
        public async Task SetMyGamesPreferencesAsync(
            MyGamesPreferences preferences, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(preferences);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.MyGamesFilter = preferences.Filter;
            entity.MyGamesSort = preferences.Sort;
            entity.MyGamesView = preferences.View;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same per-field fallback: any launcher column that was never written reads as
        /// its value from LauncherPreferences.Default.
        /// </summary>
        public async Task<LauncherPreferences> GetLauncherPreferencesAsync(
            CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            var defaults = LauncherPreferences.Default;
            return new LauncherPreferences(
                entity.SidebarPinned ?? defaults.SidebarPinned,
                entity.CloseToTray ?? defaults.CloseToTray,
                entity.StartPage ?? defaults.StartPage,
                entity.SidebarCollapsed ?? defaults.SidebarCollapsed,
                entity.BigPictureStart ?? defaults.BigPictureStart,
                entity.BigPictureSounds ?? defaults.BigPictureSounds,
                BigPictureWasActive: entity.BigPictureWasActive ?? defaults.BigPictureWasActive);
        }

        /// <summary>
        /// Writes all seven columns at once. After the first save, none of them fall back to
        /// defaults in GetLauncherPreferencesAsync.
        /// </summary>
        public async Task SetLauncherPreferencesAsync(
            LauncherPreferences preferences, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(preferences);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.SidebarPinned = preferences.SidebarPinned;
            entity.CloseToTray = preferences.CloseToTray;
            entity.StartPage = preferences.StartPage;
            entity.SidebarCollapsed = preferences.SidebarCollapsed;
            entity.BigPictureStart = preferences.BigPictureStart;
            entity.BigPictureSounds = preferences.BigPictureSounds;
            entity.BigPictureWasActive = preferences.BigPictureWasActive;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the three columns as stored. All three are null if SetLastProfileAsync has never
        /// run or was last called with a null name.
        /// </summary>
        public async Task<(string? Name, string? AvatarUrl, int? UserId)> GetLastProfileAsync(
            CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return (entity.LastProfileName, entity.LastProfileAvatarUrl, entity.LastProfileUserId);
        }

        public async Task SetLastProfileAsync(
            string? name,
            string? avatarUrl,
            int? userId,
            CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.LastProfileName = name;
            // A null name clears the whole profile. SetLastProfileAsync(null, "a.png", 5) stores
            // (null, null, null), so an avatar or user id is never kept without a name.
            entity.LastProfileAvatarUrl = name is null ? null : avatarUrl;
            entity.LastProfileUserId = name is null ? null : userId;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the raw JSON text, or null if it was never set; parsing is left to the caller.
        /// </summary>
        public async Task<string?> GetLibraryFoldersJsonAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.LibraryFoldersJson;
        }

        public async Task SetLibraryFoldersJsonAsync(string json, CancellationToken cancellationToken = default)
        {
            // Rejects null but stores any other string, including an empty one, without checking
            // that it is valid JSON.
            ArgumentNullException.ThrowIfNull(json);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.LibraryFoldersJson = json;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Same raw-text contract as the library folders: null until first set, no parsing here.
        /// </summary>
        public async Task<string?> GetDownloadAutomationJsonAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.DownloadAutomationJson;
        }

        public async Task SetDownloadAutomationJsonAsync(string json, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(json);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.DownloadAutomationJson = json;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the stored text unchanged, or null before the first SetMyGamesStateJsonAsync.
        /// </summary>
        public async Task<string?> GetMyGamesStateJsonAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.MyGamesStateJson;
        }

        public async Task SetMyGamesStateJsonAsync(string json, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(json);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.MyGamesStateJson = json;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<string?> GetThemeModeAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            return entity.ThemeMode;
        }

        /// <summary>
        /// Null throws ArgumentNullException; empty or whitespace-only text throws
        /// ArgumentException. Neither reaches the database.
        /// </summary>
        public async Task SetThemeModeAsync(string mode, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(mode);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);
            entity.ThemeMode = mode;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands out negative content ids counting down from -1, and moves past any id already used
        /// by an installed game. Example: the stored counter is null, so next is -1; the lowest
        /// installed ContentId is -3, and since -3 &lt;= -1, next becomes -4. The row then stores
        /// -5 and -4 is returned.
        /// </summary>
        public async Task<int> AllocateExternalContentIdAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var row = await GetOrCreateRowAsync(db, cancellationToken).ConfigureAwait(false);

            // A null counter means no id has been allocated yet, so the first id issued is -1.
            var next = row.NextExternalContentId ?? -1;

            // Skip past any ids already present as installed-game rows
            // (ids decrement, so "past" means at or below).
            var lowestUsed = await db.InstalledGames
                .Select(g => (int?)g.ContentId)
                .MinAsync(cancellationToken)
                .ConfigureAwait(false);
            // The cast to int? in the query makes MinAsync return null on an empty table instead
            // of throwing. An empty table, or a lowest id above next (for example a positive id
            // like 100), leaves next unchanged.
            if (lowestUsed is { } used && used <= next)
            {
                next = used - 1;
            }

            // Stores the id just below the one returned, so the following call starts under it
            // even before that id appears in InstalledGames.
            row.NextExternalContentId = next - 1;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return next;
        }

        /// <summary>
        /// Returns the row tracked by the caller's context, so the caller's changes are written by
        /// its own SaveChangesAsync.
        /// </summary>
        private static async Task<AppConfigEntity> GetOrCreateRowAsync(
            LorvedexDbContext db, CancellationToken cancellationToken)
        {
            var row = await db.AppConfig
                .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
                .ConfigureAwait(false);

            if (row is not null)
            {
                return row;
            }

            // Columns left unset stay null or default, which the getters map to their defaults.
            // The row is saved immediately, so a read-only call still leaves it behind.
            row = new AppConfigEntity { Id = SingletonRowId, IsFirstRunCompleted = false };
            db.AppConfig.Add(row);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return row;
        }
    }

    /// <summary>
    /// Caches content summaries. Each one is stored as JSON, with Title and PersianTitle also
    /// copied to columns of their own, keyed by the summary's id.
    /// </summary>
    internal sealed class ContentCacheRepository : IContentCacheRepository
    {
        private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

        public ContentCacheRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public async Task<IReadOnlyList<ContentSummary>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Results come back newest first by cache time.
            var entities = await db.ContentCache
                .OrderByDescending(e => e.CachedAtUtc)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var results = new List<ContentSummary>(entities.Count);
            foreach (var entity in entities)
            {
                // Rows whose JSON deserializes to null are skipped. Malformed JSON makes
                // JsonSerializer throw, which ends the whole call.
                var summary = JsonSerializer.Deserialize<ContentSummary>(entity.SummaryJson);
                if (summary is not null)
                {
                    results.Add(summary);
                }
            }

            return results;
        }

        public async Task UpsertRangeAsync(
            IReadOnlyList<ContentSummary> summaries, CancellationToken cancellationToken = default)
        {
            // An empty batch returns before any context is opened.
            if (summaries.Count == 0)
            {
                return;
            }

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Existing rows for the whole batch are fetched in one query and indexed by id, so the
            // loop below needs no further reads.
            var ids = summaries.Select(s => s.Id).ToList();
            var existing = await db.ContentCache
                .Where(e => ids.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, cancellationToken)
                .ConfigureAwait(false);

            // One timestamp is shared by the whole batch. Rows from the same call tie on
            // CachedAtUtc, so that value alone does not set their order in GetAllAsync.
            var now = DateTime.UtcNow;
            foreach (var summary in summaries)
            {
                var json = JsonSerializer.Serialize(summary);
                // The lookup only holds rows that existed before this call. A second summary with
                // an already stored id overwrites the first; a second one with a new id is added
                // again, and the context refuses a duplicate tracked key.
                if (existing.TryGetValue(summary.Id, out var entity))
                {
                    // Existing rows are updated in place, keeping the columns and the JSON in step
                    // with the newest summary.
                    entity.Title = summary.Title;
                    entity.PersianTitle = summary.PersianTitle;
                    entity.SummaryJson = json;
                    entity.CachedAtUtc = now;
                }
                else
                {
                    db.ContentCache.Add(new ContentCacheEntity
                    {
                        Id = summary.Id,
                        Title = summary.Title,
                        PersianTitle = summary.PersianTitle,
                        SummaryJson = json,
                        CachedAtUtc = now
                    });
                }
            }

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every cached summary in a single statement, without loading the rows.
        /// </summary>
        public async Task ClearAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await db.ContentCache.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Counts rows in the database rather than loading them.
        /// </summary>
        public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            return await db.ContentCache.CountAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Caches one full ContentDetail per content id as a JSON blob, with the time it was cached.
    /// </summary>
    internal sealed class ContentDetailCacheRepository : IContentDetailCacheRepository
    {
        private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

        public ContentDetailCacheRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public async Task<ContentDetail?> GetAsync(int id, CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await db.ContentDetailCache
                .FirstOrDefaultAsync(e => e.Id == id, cancellationToken)
                .ConfigureAwait(false);
            // Null when no row exists. A stored JSON literal null also comes back as null, so
            // callers cannot tell those two cases apart.
            return entity is null ? null : JsonSerializer.Deserialize<ContentDetail>(entity.DetailJson);
        }

        /// <summary>
        /// Upserts one detail by its id. The query is tracked so that changes to an existing row
        /// are saved.
        /// </summary>
        public async Task UpsertAsync(ContentDetail detail, CancellationToken cancellationToken = default)
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var entity = await db.ContentDetailCache
                .FirstOrDefaultAsync(e => e.Id == detail.Id, cancellationToken)
                .ConfigureAwait(false);

            var json = JsonSerializer.Serialize(detail);
            // The timestamp is refreshed on both update and insert, so CachedAtUtc always reflects
            // the last write.
            var now = DateTime.UtcNow;
            if (entity is not null)
            {
                entity.DetailJson = json;
                entity.CachedAtUtc = now;
            }
            else
            {
                db.ContentDetailCache.Add(new ContentDetailCacheEntity
                {
                    Id = detail.Id,
                    DetailJson = json,
                    CachedAtUtc = now
                });
            }

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
