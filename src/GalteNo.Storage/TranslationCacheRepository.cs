/*
 * Keeps a translation cache as one SQLite file per cartridge, named by its integer id inside one
 * folder, and moves rows from an older shared Entity Framework table into those files the first
 * time each cartridge is touched. Every public per-cartridge method first takes that cartridge's
 * semaphore, then calls EnsureReadyAsync to create or migrate the file and record the id in
 * _ready, and only then opens its own short-lived connection. Writes go through UpsertAsync or
 * narrower UPDATE and INSERT OR IGNORE statements whose CASE rules keep player-written lines
 * (Origin 2) and sync stamps from being lost. MarkSyncedAsync stamps lines read earlier, for
 * instance by GetUnsyncedAsync, but only where their stored text still matches. Timestamps are
 * stored as round-trip UTC text, so ordering and MAX on that text follow time order.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Translation;

namespace GalteNo.Storage;

/// <summary>
/// SQLite-backed cache of what something said and how it was rendered, one file per cartridge.
/// </summary>
/// <remarks>
/// <para>
/// A cartridge is a file of its own, opened and closed per call, and every call on a cartridge holds
/// that cartridge's lock.
/// </para>
/// <para>
/// Rows still in the legacy shared table are imported into a cartridge's file the first time that
/// cartridge is opened, and deleted from the legacy table once the import has committed.
/// </para>
/// </remarks>
internal sealed class TranslationCacheRepository : ITranslationCacheRepository
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// Key of the single Meta row stamped with the import time; INSERT OR REPLACE overwrites it if
    /// a cartridge is ever imported again.
    /// </summary>
    private const string LegacyImportedKey = "legacy-imported";

    /// <summary>
    /// Holds every cartridge file; ListAsync and DeleteAllAsync find cartridges only by file names
    /// in here that parse as digits.
    /// </summary>
    private readonly string _folder;
    /// <summary>
    /// May be null, in which case every legacy helper returns empty or does nothing, and no import
    /// ever happens.
    /// </summary>
    private readonly IDbContextFactory<LorvedexDbContext>? _legacy;

    // Cartridges already seen to have a file. Every read and every write checks this, so it matters
    // that it is cheap; nothing else is shared between cartridges.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, bool> _ready = new();
    // One lock per cartridge file, so two writers never work on one file at the same time.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, System.Threading.SemaphoreSlim> _locks = new();

    /// <summary>
    /// The folder is created up front so that Open with ReadWriteCreate and
    /// Directory.EnumerateFiles never meet a missing directory; CreateDirectory does nothing if it
    /// already exists.
    /// </summary>
    public TranslationCacheRepository(string folder, IDbContextFactory<LorvedexDbContext>? legacy)
    {
        _folder = folder;
        _legacy = legacy;
        Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Invariant culture keeps the name plain digits whatever the thread's locale; for example id
    /// 42 maps to "42.db" in the folder.
    /// </summary>
    private string PathFor(int contentId) =>
        Path.Combine(_folder, contentId.ToString(CultureInfo.InvariantCulture) + ".db");

    /// <summary>
    /// GetOrAdd may run the factory more than once under a race, but only one semaphore is stored
    /// and every caller gets that one; entries are never removed.
    /// </summary>
    private SemaphoreSlim LockFor(int contentId) =>
        _locks.GetOrAdd(contentId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Pooling is off so that disposing the connection really closes the file handle, which
    /// DeleteForContentAsync needs before it can delete the files.
    /// </summary>
    private static SqliteConnection Open(string path, bool readOnly = false)
    {
        // DefaultTimeout is the busy timeout: two writers on one file block each other, so a writer
        // waits this out instead of failing with SQLITE_BUSY.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
            DefaultTimeout = 15,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Run in order on every readying; IF NOT EXISTS makes running them against an existing file
    /// harmless.
    /// </summary>
    private static readonly string[] SchemaStatements =
    [
        // WITHOUT ROWID: the primary key is the whole key, so the row is stored in the index itself.
        """
        CREATE TABLE IF NOT EXISTS Translations (
            SourceLanguage TEXT NOT NULL,
            TargetLanguage TEXT NOT NULL,
            ProviderId     TEXT NOT NULL,
            TextHash       TEXT NOT NULL,
            SourceText     TEXT NOT NULL,
            Translation    TEXT NOT NULL,
            Origin         INTEGER NOT NULL,
            CreatedAtUtc   TEXT NOT NULL,
            UpdatedAtUtc   TEXT NOT NULL,
            UsageCount     INTEGER NOT NULL,
            SyncedAtUtc    TEXT NULL,
            PRIMARY KEY (SourceLanguage, TargetLanguage, ProviderId, TextHash)
        ) WITHOUT ROWID
        """,
        "CREATE INDEX IF NOT EXISTS IX_Translations_Usage ON Translations (UsageCount DESC, UpdatedAtUtc DESC)",
        "CREATE INDEX IF NOT EXISTS IX_Translations_Unsynced ON Translations (SyncedAtUtc) WHERE SyncedAtUtc IS NULL",
        // Records when legacy rows were imported into this file.
        "CREATE TABLE IF NOT EXISTS Meta (Key TEXT PRIMARY KEY, Value TEXT NOT NULL)"
    ];

    /// <returns>Whether the file exists now; false means there is nothing here and none was asked for.</returns>
    private async Task<bool> EnsureReadyAsync(int contentId, bool createIfMissing, CancellationToken cancellationToken)
    {
        // Callers already hold the cartridge's semaphore, and SemaphoreSlim is not reentrant, so
        // this method must never take the lock itself. An id stays here until
        // DeleteForContentAsync removes it.
        if (_ready.ContainsKey(contentId)) return true;

        var path = PathFor(contentId);
        // The legacy table is queried before the file check; a cartridge with no file and no
        // legacy rows is never added to _ready, so each call on it repeats this query.
        var legacyRows = await LegacyRowsAsync(contentId, cancellationToken).ConfigureAwait(false);

        // No file and nothing to move: the common case for every cartridge the player never translated.
        if (!File.Exists(path) && legacyRows.Count == 0 && !createIfMissing) return false;

        // ReadWriteCreate: when createIfMissing is true or legacy rows are waiting, this is the
        // step that creates the file.
        await using var connection = Open(path);
        await using (var command = connection.CreateCommand())
        {
            foreach (var statement in SchemaStatements)
            {
                command.CommandText = statement;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            command.CommandText = $"PRAGMA user_version = {SchemaVersion}";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        if (legacyRows.Count > 0)
        {
            // The import and the Meta stamp share one transaction, so the file holds either both
            // or neither.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // The usual upsert rules apply, so a key already present in the file keeps an Origin 2
            // text and the larger UsageCount.
            await UpsertAsync(connection, transaction, legacyRows, cancellationToken).ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT OR REPLACE INTO Meta (Key, Value) VALUES ($k, $v)";
                command.Parameters.AddWithValue("$k", LegacyImportedKey);
                command.Parameters.AddWithValue("$v", FormatUtc(DateTime.UtcNow));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // If anything above throws, disposing the uncommitted transaction rolls it back and
            // _ready stays unset.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The legacy rows are deleted only after the copy has committed, so a copy that failed halfway
        // leaves them in place to be imported again.
        if (legacyRows.Count > 0)
        {
            // If this delete throws, _ready is not set and the next call imports the same rows
            // again; the upsert makes that repeat land on the same keys.
            await DeleteLegacyAsync(contentId, cancellationToken).ConfigureAwait(false);
        }

        // Set only after schema, import and cleanup have all finished, so the fast path never
        // skips an unfinished migration.
        _ready[contentId] = true;
        return true;
    }

    // ---- reads ----

    public async Task<IReadOnlyList<CachedTranslation>> GetForContentAsync(
        int contentId, int limit, string? providerId = null, CancellationToken cancellationToken = default)
    {
        // A limit below one throws ArgumentOutOfRangeException before the lock is taken.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        // The guard is held until the method returns, covering readying, opening and reading.
        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        // Nothing to seed: the file is only created once a page of this cartridge is actually written.
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        // Read-only is safe here because a true result from EnsureReadyAsync means the file
        // exists.
        await using var connection = Open(PathFor(contentId), readOnly: true);
        await using var command = connection.CreateCommand();
        // $provider IS NULL OR ... : one SELECT for both shapes, parameterised rather than concatenated.
        command.CommandText = """
            SELECT SourceLanguage, TargetLanguage, ProviderId, TextHash, SourceText, Translation,
                   Origin, CreatedAtUtc, UpdatedAtUtc, UsageCount, SyncedAtUtc
            FROM Translations
            WHERE ($provider IS NULL OR ProviderId = $provider)
            ORDER BY UsageCount DESC, UpdatedAtUtc DESC
            LIMIT $limit
            """;
        // A null provider binds DBNull, so "$provider IS NULL" holds and every provider's rows
        // come back; "x" returns only ProviderId "x".
        command.Parameters.AddWithValue("$provider", (object?)providerId ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);

        var rows = new List<CachedTranslation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The constructor takes ProviderId after UpdatedAtUtc, so column 2 is read out of
            // SELECT order; keep these indexes in step with the column list if either changes.
            rows.Add(new CachedTranslation(
                contentId,
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                (TranslationCacheOrigin)reader.GetInt32(6),
                ParseUtc(reader.GetString(7)),
                ParseUtc(reader.GetString(8)),
                reader.GetString(2),
                reader.GetInt32(9),
                reader.IsDBNull(10) ? null : ParseUtc(reader.GetString(10))));
        }
        return rows;
    }

    /// <summary>
    /// Returns 0 without creating a file when the cartridge has neither a file nor legacy rows.
    /// </summary>
    public async Task<int> CountForContentAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        await using var connection = Open(PathFor(contentId), readOnly: true);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Translations";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, so it is converted down to int.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each cartridge gets its own lock, file and transaction; if a later group fails, the groups
    /// before it stay committed.
    /// </summary>
    public async Task UpsertRangeAsync(IReadOnlyList<CachedTranslation> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Groups come out in first-appearance order; for example entries for ids 3, 7, 3 give two
        // groups, 3 then 7, and two commits.
        foreach (var group in entries.GroupBy(e => e.ContentId))
        {
            // Taken for the whole page, creation and migration included: a second writer must not
            // arrive between the check and the first write.
            await using var guard = await EnterAsync(group.Key, cancellationToken).ConfigureAwait(false);
            // createIfMissing is true, so the first write for a cartridge creates its file.
            await EnsureReadyAsync(group.Key, createIfMissing: true, cancellationToken).ConfigureAwait(false);

            await using var connection = Open(PathFor(group.Key));
            // Immediate, because the first thing every one of these writers does is read what is there.
            // Locking only at the first write would let two translators both test whether the hash is
            // held, both miss, and then whichever got in second overwrote the other for good.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // The group is passed as an IEnumerable and is walked once inside UpsertAsync.
            await UpsertAsync(connection, transaction, group, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // ---- the upsert shared by live writes and the legacy import ----

    private static async Task UpsertAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        IEnumerable<CachedTranslation> entries, CancellationToken cancellationToken)
    {
        // One command is built and its parameters are rebound per entry; the caller owns the
        // transaction and its commit.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Translations
                (SourceLanguage, TargetLanguage, ProviderId, TextHash, SourceText, Translation,
                 Origin, CreatedAtUtc, UpdatedAtUtc, UsageCount, SyncedAtUtc)
            VALUES
                ($from, $to, $provider, $hash, $source, $translation,
                 $origin, $created, $updated, $usage, $synced)
            ON CONFLICT (SourceLanguage, TargetLanguage, ProviderId, TextHash) DO UPDATE SET
                -- What was pushed is no longer what is held, so a changed translation un-syncs.
                SyncedAtUtc  = CASE WHEN Origin <> 2 AND Translation <> excluded.Translation THEN NULL ELSE SyncedAtUtc END,
                UpdatedAtUtc = CASE WHEN Origin <> 2 AND Translation <> excluded.Translation THEN excluded.UpdatedAtUtc ELSE UpdatedAtUtc END,
                -- A line the player wrote (Origin 2) is never replaced by a provider's answer.
                Translation  = CASE WHEN Origin = 2 THEN Translation ELSE excluded.Translation END,
                -- Never lowered: an entry the agent evicted and re-translated comes back counting
                -- from one, and must not erase the sightings that came before.
                UsageCount   = MAX(UsageCount, excluded.UsageCount)
            """;
        // Parameters are added once here and only their values change in the loop below.
        var from = command.Parameters.Add("$from", SqliteType.Text);
        var to = command.Parameters.Add("$to", SqliteType.Text);
        var provider = command.Parameters.Add("$provider", SqliteType.Text);
        var hash = command.Parameters.Add("$hash", SqliteType.Text);
        var source = command.Parameters.Add("$source", SqliteType.Text);
        var translation = command.Parameters.Add("$translation", SqliteType.Text);
        var origin = command.Parameters.Add("$origin", SqliteType.Integer);
        var created = command.Parameters.Add("$created", SqliteType.Text);
        var updated = command.Parameters.Add("$updated", SqliteType.Text);
        var usage = command.Parameters.Add("$usage", SqliteType.Integer);
        var synced = command.Parameters.Add("$synced", SqliteType.Text);

        // An empty sequence executes nothing, leaving the caller's transaction to commit with no
        // changes.
        foreach (var entry in entries)
        {
            from.Value = entry.SourceLanguage;
            to.Value = entry.TargetLanguage;
            provider.Value = entry.ProviderId;
            hash.Value = entry.TextHash;
            source.Value = entry.SourceText;
            translation.Value = entry.Translation;
            // The enum is stored as its integer, which is what the SQL compares against 2. For
            // example, a held row with Origin 0, text "A" and usage 7, met by incoming "B" with
            // usage 1, becomes "B", unsynced, with the incoming UpdatedAtUtc and usage 7. If the
            // held row has Origin 2, only its usage can change.
            origin.Value = (int)entry.Origin;
            created.Value = FormatUtc(entry.CreatedAtUtc);
            updated.Value = FormatUtc(entry.UpdatedAtUtc);
            usage.Value = entry.UsageCount;
            // A null sync time is written as SQL NULL, which is what IX_Translations_Unsynced and
            // GetUnsyncedAsync look for.
            synced.Value = entry.SyncedAtUtc is { } s ? FormatUtc(s) : DBNull.Value;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // ---- viewer queries ----

    public async Task<IReadOnlyList<TranslationCacheSummary>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Legacy-only cartridges still count: importing them here gives each one its own file, so the
        // listing below finds them.
        foreach (var contentId in await LegacyContentIdsAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each legacy cartridge is readied under its own lock, one at a time, and the lock is
            // released at the end of each iteration.
            await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
            await EnsureReadyAsync(contentId, createIfMissing: true, cancellationToken).ConfigureAwait(false);
        }

        var summaries = new List<TranslationCacheSummary>();
        // Only files matching "*.db" are listed, so SQLite's -journal, -wal and -shm companions
        // are skipped.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.db"))
        {
            // NumberStyles.None allows digits only: "42.db" gives 42, while "-3.db", "+3.db" or
            // "backup.db" are skipped.
            if (!int.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.None, CultureInfo.InvariantCulture, out var contentId))
            {
                continue;
            }
            try
            {
                await using var connection = Open(file, readOnly: true);
                await using var command = connection.CreateCommand();
                // MAX works on the text because FormatUtc always writes fixed-width UTC round-trip
                // strings ending in Z, so the largest string is the latest time.
                command.CommandText = "SELECT COUNT(*), MAX(UpdatedAtUtc) FROM Translations";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                // An aggregate query always yields exactly one row, even on an empty table: COUNT
                // is 0 and MAX is NULL, which becomes a null date.
                await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                summaries.Add(new TranslationCacheSummary(
                    contentId,
                    reader.GetInt32(0),
                    new FileInfo(file).Length,
                    reader.IsDBNull(1) ? null : ParseUtc(reader.GetString(1))));
            }
            catch (SqliteException)
            {
                // One unreadable file must not blank the whole list; show it empty instead.
                summaries.Add(new TranslationCacheSummary(contentId, 0, new FileInfo(file).Length, null));
            }
        }
        // Largest files first, by size on disk rather than by row count.
        return summaries.OrderByDescending(s => s.SizeBytes).ToList();
    }

    /// <summary>
    /// Backslash, percent and underscore each take an escape, so none of them can widen the pattern.
    /// </summary>
    private static string LikePattern(string query) =>
        "%" + query.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>
    /// Pages through one cartridge's lines whose source or translation contains the query,
    /// player-written lines first.
    /// </summary>
    public async Task<IReadOnlyList<CachedTranslation>> SearchAsync(
        int contentId, string? query, int limit, int offset, CancellationToken cancellationToken = default)
    {
        // A limit below one throws before the lock is taken; the offset is clamped below instead.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        await using var connection = Open(PathFor(contentId), readOnly: true);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT SourceLanguage, TargetLanguage, ProviderId, TextHash, SourceText, Translation,
                   Origin, CreatedAtUtc, UpdatedAtUtc, UsageCount, SyncedAtUtc
            FROM Translations
            WHERE ($pattern IS NULL OR SourceText LIKE $pattern ESCAPE '\' OR Translation LIKE $pattern ESCAPE '\')
            ORDER BY (Origin = 2) DESC, UsageCount DESC, UpdatedAtUtc DESC
            LIMIT $limit OFFSET $offset
            """;
        // A null or whitespace query binds DBNull and matches every row. Otherwise, for example, "
        // a_b " becomes "%a\_b%", so the underscore matches only itself. SQLite's LIKE ignores
        // case for ASCII letters only.
        command.Parameters.AddWithValue("$pattern", string.IsNullOrWhiteSpace(query) ? DBNull.Value : LikePattern(query));
        command.Parameters.AddWithValue("$limit", limit);
        // A negative offset is treated as 0 rather than rejected.
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));

        var rows = new List<CachedTranslation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new CachedTranslation(
                contentId,
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                (TranslationCacheOrigin)reader.GetInt32(6),
                ParseUtc(reader.GetString(7)),
                ParseUtc(reader.GetString(8)),
                reader.GetString(2),
                reader.GetInt32(9),
                reader.IsDBNull(10) ? null : ParseUtc(reader.GetString(10))));
        }
        return rows;
    }

    /// <summary>
    /// Returns 0 without creating a file when the cartridge has nothing stored.
    /// </summary>
    public async Task<int> CountMatchingAsync(int contentId, string? query, CancellationToken cancellationToken = default)
    {
        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        await using var connection = Open(PathFor(contentId), readOnly: true);
        await using var command = connection.CreateCommand();
        // Same pattern and escape rules as SearchAsync, so the total count matches the lines it lists.
        command.CommandText = """
            SELECT COUNT(*) FROM Translations
            WHERE ($pattern IS NULL OR SourceText LIKE $pattern ESCAPE '\' OR Translation LIKE $pattern ESCAPE '\')
            """;
        // Same null and whitespace rule as SearchAsync: an empty query counts every row.
        command.Parameters.AddWithValue("$pattern", string.IsNullOrWhiteSpace(query) ? DBNull.Value : LikePattern(query));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns lines not yet stamped as synced, excluding Origin 1, player-written ones first; a
    /// limit below one throws.
    /// </summary>
    public async Task<IReadOnlyList<CachedTranslation>> GetUnsyncedAsync(int contentId, int limit, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        await using var connection = Open(PathFor(contentId), readOnly: true);
        await using var command = connection.CreateCommand();
        // The player's own lines go first: sharing them is the point.
        command.CommandText = """
            SELECT SourceLanguage, TargetLanguage, ProviderId, TextHash, SourceText, Translation,
                   Origin, CreatedAtUtc, UpdatedAtUtc, UsageCount, SyncedAtUtc
            FROM Translations
            WHERE SyncedAtUtc IS NULL AND Origin <> 1
            ORDER BY (Origin = 2) DESC, UsageCount DESC, UpdatedAtUtc DESC
            LIMIT $limit
            """;
        // The partial index IX_Translations_Unsynced covers exactly the rows with SyncedAtUtc NULL
        // that this filter starts from.
        command.Parameters.AddWithValue("$limit", limit);

        var rows = new List<CachedTranslation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The WHERE clause guarantees SyncedAtUtc is NULL, so the column is not read.
            rows.Add(new CachedTranslation(
                contentId,
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                (TranslationCacheOrigin)reader.GetInt32(6),
                ParseUtc(reader.GetString(7)),
                ParseUtc(reader.GetString(8)),
                reader.GetString(2),
                reader.GetInt32(9),
                null));
        }
        return rows;
    }

    // ---- the sync handshake ----

    public async Task MarkSyncedAsync(IReadOnlyList<CachedTranslation> lines, CancellationToken cancellationToken = default)
    {
        // Lines are grouped by ContentId, and each group is marked under its own lock and in its
        // own transaction.
        ArgumentNullException.ThrowIfNull(lines);

        foreach (var group in lines.GroupBy(l => l.ContentId))
        {
            await using var guard = await EnterAsync(group.Key, cancellationToken).ConfigureAwait(false);
            // A cartridge with no file has nothing to mark, so its lines are skipped without
            // creating one.
            if (!await EnsureReadyAsync(group.Key, createIfMissing: false, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            await using var connection = Open(PathFor(group.Key));
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // WHERE on the text itself, not just the key: a line the player re-edited during the push
            // must stay unsynced.
            command.CommandText = """
                UPDATE Translations SET SyncedAtUtc = $now
                WHERE SourceLanguage = $from AND TargetLanguage = $to AND ProviderId = $provider AND TextHash = $hash
                  AND Translation = $translation
                """;
            // One timestamp is shared by every line in the batch for this cartridge.
            var now = FormatUtc(DateTime.UtcNow);
            var from = command.Parameters.Add("$from", SqliteType.Text);
            var to = command.Parameters.Add("$to", SqliteType.Text);
            var provider = command.Parameters.Add("$provider", SqliteType.Text);
            var hash = command.Parameters.Add("$hash", SqliteType.Text);
            var translation = command.Parameters.Add("$translation", SqliteType.Text);
            command.Parameters.AddWithValue("$now", now);

            foreach (var line in group)
            {
                from.Value = line.SourceLanguage;
                to.Value = line.TargetLanguage;
                provider.Value = line.ProviderId;
                hash.Value = line.TextHash;
                translation.Value = line.Translation;
                // A missing key or a changed Translation updates zero rows, which is not an error;
                // that line simply stays unsynced.
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Committing per cartridge means an exception in a later group leaves earlier groups
            // marked.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Inserts lines only where the key is absent and returns how many rows were actually added,
    /// across all cartridges.
    /// </summary>
    public async Task<int> AddMissingAsync(IReadOnlyList<CachedTranslation> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var added = 0;
        foreach (var group in entries.GroupBy(e => e.ContentId))
        {
            await using var guard = await EnterAsync(group.Key, cancellationToken).ConfigureAwait(false);
            // createIfMissing is true, so a cartridge with no file gets one even if every entry
            // turns out to be ignored.
            await EnsureReadyAsync(group.Key, createIfMissing: true, cancellationToken).ConfigureAwait(false);

            await using var connection = Open(PathFor(group.Key));
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR IGNORE rather than the ON CONFLICT the live path uses above: a line already held
            // must be left exactly as found, sync state and all.
            command.CommandText = """
                INSERT OR IGNORE INTO Translations
                    (SourceLanguage, TargetLanguage, ProviderId, TextHash, SourceText, Translation,
                     Origin, CreatedAtUtc, UpdatedAtUtc, UsageCount, SyncedAtUtc)
                VALUES
                    ($from, $to, $provider, $hash, $source, $translation, 1, $now, $now, $usage, $now)
                """;
            // The same instant fills CreatedAtUtc, UpdatedAtUtc and SyncedAtUtc, so added lines
            // are born synced with Origin 1; GetUnsyncedAsync excludes Origin 1 in any case.
            var now = FormatUtc(DateTime.UtcNow);
            var from = command.Parameters.Add("$from", SqliteType.Text);
            var to = command.Parameters.Add("$to", SqliteType.Text);
            var provider = command.Parameters.Add("$provider", SqliteType.Text);
            var hash = command.Parameters.Add("$hash", SqliteType.Text);
            var source = command.Parameters.Add("$source", SqliteType.Text);
            var translation = command.Parameters.Add("$translation", SqliteType.Text);
            var usage = command.Parameters.Add("$usage", SqliteType.Integer);
            command.Parameters.AddWithValue("$now", now);

            foreach (var entry in group)
            {
                from.Value = entry.SourceLanguage;
                to.Value = entry.TargetLanguage;
                provider.Value = entry.ProviderId;
                hash.Value = entry.TextHash;
                source.Value = entry.SourceText;
                translation.Value = entry.Translation;
                usage.Value = entry.UsageCount;
                // ExecuteNonQuery returns 1 for an insert and 0 for an ignored duplicate; for
                // example 5 entries of which 2 keys are already held add 3.
                added += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        // The total across every cartridge group committed.
        return added;
    }

    // ---- single-line edits from the viewer ----

    public async Task UpdateTranslationAsync(
        CachedTranslation line, string translation, CancellationToken cancellationToken = default)
    {
        // Replaces one line's text with the player's own, turning it into Origin 2 and marking it
        // unsynced.
        ArgumentNullException.ThrowIfNull(line);

        await using var guard = await EnterAsync(line.ContentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(line.ContentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // A single statement outside an explicit transaction commits on its own.
        await using var connection = Open(PathFor(line.ContentId));
        await using var command = connection.CreateCommand();
        // Origin 2 keeps the provider from ever overwriting this again; SyncedAtUtc NULL reports it.
        command.CommandText = """
            UPDATE Translations
            SET Translation = $translation, Origin = 2, UpdatedAtUtc = $now, SyncedAtUtc = NULL,
                UsageCount = MAX(UsageCount, 1)
            WHERE SourceLanguage = $from AND TargetLanguage = $to AND ProviderId = $provider AND TextHash = $hash
            """;
        // The text is trimmed before storing; the key columns, SourceText and CreatedAtUtc are
        // left as they were.
        command.Parameters.AddWithValue("$translation", translation.Trim());
        command.Parameters.AddWithValue("$now", FormatUtc(DateTime.UtcNow));
        command.Parameters.AddWithValue("$from", line.SourceLanguage);
        command.Parameters.AddWithValue("$to", line.TargetLanguage);
        command.Parameters.AddWithValue("$provider", line.ProviderId);
        command.Parameters.AddWithValue("$hash", line.TextHash);
        // If no row has this key, nothing changes and no error is raised.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes one line by its full key; a missing row or a missing file is a silent no-op.
    /// </summary>
    public async Task DeleteLineAsync(CachedTranslation line, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(line);

        await using var guard = await EnterAsync(line.ContentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(line.ContentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await using var connection = Open(PathFor(line.ContentId));
        await using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM Translations
            WHERE SourceLanguage = $from AND TargetLanguage = $to AND ProviderId = $provider AND TextHash = $hash
            """;
        command.Parameters.AddWithValue("$from", line.SourceLanguage);
        command.Parameters.AddWithValue("$to", line.TargetLanguage);
        command.Parameters.AddWithValue("$provider", line.ProviderId);
        command.Parameters.AddWithValue("$hash", line.TextHash);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every line whose source text contains the term and returns the number removed; a
    /// null or whitespace term returns 0 before any lock or file is touched.
    /// </summary>
    public async Task<int> DeleteContainingAsync(int contentId, string term, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(term)) return 0;

        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (!await EnsureReadyAsync(contentId, createIfMissing: false, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        await using var connection = Open(PathFor(contentId));
        await using var command = connection.CreateCommand();
        // Unlike search, only SourceText is matched, not Translation. The regular string literal
        // yields a single backslash as the escape character, matching LikePattern.
        command.CommandText = "DELETE FROM Translations WHERE SourceText LIKE $pattern ESCAPE '\\'";
        command.Parameters.AddWithValue("$pattern", LikePattern(term));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    // ---- deletion ----

    /// <summary>
    /// The file plus its housekeeping files: a lone database file removed while the others stay is
    /// what triggers SQLite's recovery path, which rebuilds from the journal — reviving the rows.
    /// </summary>
    public async Task DeleteForContentAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // _ready is cleared under the lock, so the next call on this cartridge runs
        // EnsureReadyAsync again instead of trusting a file that no longer exists.
        await using var guard = await EnterAsync(contentId, cancellationToken).ConfigureAwait(false);
        _ready.TryRemove(contentId, out _);

        // The empty suffix is the database file itself; the companions are removed with it.
        foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
        {
            var path = PathFor(contentId) + suffix;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        // The legacy rows go too; otherwise the next EnsureReadyAsync would import them into a new
        // file.
        await DeleteLegacyAsync(contentId, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        // Ids come both from file names and from the legacy table, so a cartridge present in only
        // one of them is still deleted; Distinct drops ids present in both.
        var ids = Directory.EnumerateFiles(_folder, "*.db")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? (int?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Concat(await LegacyContentIdsAsync(cancellationToken).ConfigureAwait(false))
            .Distinct()
            .ToList();

        foreach (var contentId in ids)
        {
            // Each cartridge is deleted both from its file and from the legacy table, so nothing not
            // yet imported comes back the next time that cartridge is opened.
            await DeleteForContentAsync(contentId, cancellationToken).ConfigureAwait(false);
        }
    }

    // ---- legacy wrapping ----

    /// <summary>
    /// All of a cartridge's rows still in the old shared table, in whatever shape they were stored.
    /// Empty when this storage instance has no legacy context at all.
    /// </summary>
    private async Task<IReadOnlyList<CachedTranslation>> LegacyRowsAsync(
        int contentId, CancellationToken cancellationToken)
    {
        // Loads rows without change tracking, since they are only converted and later deleted in
        // bulk.
        if (_legacy is null) return [];

        await using var db = await _legacy.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.CachedTranslations.AsNoTracking()
            .Where(e => e.ContentId == contentId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty or null ProviderId is replaced by a fixed provider id. SpecifyKind only
        // relabels the stored times as UTC without shifting them, so FormatUtc later writes them
        // with a Z.
        return rows.Select(e => new CachedTranslation(
            e.ContentId,
            e.SourceLanguage,
            e.TargetLanguage,
            e.TextHash,
            e.SourceText,
            e.Translation,
            (TranslationCacheOrigin)e.Origin,
            DateTime.SpecifyKind(e.CreatedAtUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(e.UpdatedAtUtc, DateTimeKind.Utc),
            string.IsNullOrEmpty(e.ProviderId) ? "google-free" : e.ProviderId,
            e.UsageCount,
            e.SyncedAtUtc is { } s ? DateTime.SpecifyKind(s, DateTimeKind.Utc) : null)).ToList();
    }

    /// <summary>
    /// Distinct cartridge ids still present in the legacy table; empty when there is no legacy
    /// context.
    /// </summary>
    private async Task<IReadOnlyList<int>> LegacyContentIdsAsync(CancellationToken cancellationToken)
    {
        if (_legacy is null) return [];

        await using var db = await _legacy.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.CachedTranslations.AsNoTracking()
            .Select(e => e.ContentId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// ExecuteDeleteAsync sends a single DELETE to the database without loading the rows first.
    /// </summary>
    private async Task DeleteLegacyAsync(int contentId, CancellationToken cancellationToken)
    {
        if (_legacy is null) return;

        await using var db = await _legacy.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await db.CachedTranslations.Where(e => e.ContentId == contentId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    // ---- locking and encoding ----

    private async Task<Releaser> EnterAsync(int contentId, CancellationToken cancellationToken)
    {
        // If the wait is cancelled it throws before a Releaser exists, so a cancelled caller never
        // releases a slot it did not take.
        var gate = LockFor(contentId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(gate);
    }

    /// <summary>
    /// Returned to callers and disposed by "await using", so the slot is released however the
    /// method exits, exception included.
    /// </summary>
    private readonly struct Releaser(SemaphoreSlim gate) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            gate.Release();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// SpecifyKind relabels rather than converts: a local time passed in is stored as if it were
    /// already UTC, so callers must pass UTC values. The "O" format gives a fixed-width string
    /// ending in Z that sorts in time order.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads the trailing Z back as DateTimeKind.Utc, so values round-trip through
    /// FormatUtc unchanged.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
