/*
 * Keeps one glossary of term translations per game, scoped by content id, in an EF Core table
 * whose rows are looked up by normalized term key. Each public method opens its own short-lived
 * context from the factory, does its reads and changes, and saves before returning, so no call
 * depends on another's tracked state. Agent merges only add rows or raise use counts, while player
 * saves, imports, approvals and folds set the edited and reviewed flags that decide how rows rank
 * in listings.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Translation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

/// <summary>A per-game EF implementation of the term glossary.
/// Every query scopes by <see cref="GameGlossaryEntryEntity.ContentId"/>.</summary>
internal sealed class GameGlossaryRepository : IGameGlossaryRepository
{
    /// <summary>
    /// Each method disposes its context via await using, so entities loaded in one call are never
    /// tracked into the next.
    /// </summary>
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public GameGlossaryRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Rows the player edited come first, then higher use counts, then terms in alphabetical order;
    /// the default limit of int.MaxValue means no cap in practice.
    /// </summary>
    public async Task<IReadOnlyList<GlossaryEntry>> ListAsync(int contentId, int limit = int.MaxValue, CancellationToken cancellationToken = default)
    {
        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // No tracking, because rows are only read and mapped to domain records.
        List<GameGlossaryEntryEntity> rows = await db.GameGlossaryEntries
            .AsNoTracking()
            .Where(e => e.ContentId == contentId)
            .OrderByDescending(e => e.UserEdited)
            .ThenByDescending(e => e.Uses)
            .ThenBy(e => e.Term)
            .Take(limit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows.Select(ToDomain).ToList();
    }

    public async Task<int> CountAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        return await db.GameGlossaryEntries.CountAsync(e => e.ContentId == contentId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts for every game in one grouped query; a content id with no rows is absent from the
    /// dictionary rather than mapped to zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, int>> CountsAsync(CancellationToken cancellationToken = default)
    {
        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        return await db.GameGlossaryEntries
            .GroupBy(e => e.ContentId)
            .Select(g => new { ContentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ContentId, x => x.Count, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task MergeFromAgentAsync(int contentId, IReadOnlyList<GlossaryEntry> entries, CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any context is created.
        if (entries.Count == 0) return;

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // All matching rows are fetched in one query instead of one lookup per entry.
        List<string> keys = entries.Select(e => e.Key).Distinct().ToList();
        Dictionary<string, GameGlossaryEntryEntity> existing = await db.GameGlossaryEntries
            .Where(e => e.ContentId == contentId && keys.Contains(e.TermKey))
            .ToDictionaryAsync(e => e.TermKey, cancellationToken)
            .ConfigureAwait(false);

        foreach (GlossaryEntry entry in entries)
        {
            string key = entry.Key;
            if (existing.TryGetValue(key, out GameGlossaryEntryEntity? row))
            {
                // An existing row is never overwritten — the agent only
                // raises its use count.
                row.Uses = Math.Max(row.Uses, entry.Uses);
                continue;
            }

            // Agent rows start unedited; a missing timestamp (default DateTime) falls back to the
            // current UTC time.
            var fresh = new GameGlossaryEntryEntity
            {
                ContentId = contentId,
                TermKey = key,
                Term = GlossaryText.Clean(entry.Term),
                Translation = entry.Translation.Trim(),
                Kind = (int)entry.Kind,
                UserEdited = false,
                Uses = entry.Uses,
                UpdatedAtUtc = entry.UpdatedUtc == default ? DateTime.UtcNow : entry.UpdatedUtc,
                Reviewed = entry.Reviewed
            };
            db.GameGlossaryEntries.Add(fresh);
            // Recording the new row lets a repeated key later in the same batch take the
            // existing-row branch, so only one row per key is added. For example, two entries with
            // the same key and uses 3 then 5 add one row with 3, then raise it to 5.
            existing[key] = fresh;
        }

        // Added rows and raised use counts are written together in a single SaveChanges.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveByUserAsync(int contentId, string term, string translation, GlossaryKind kind, CancellationToken cancellationToken = default)
    {
        // The stored term is the cleaned text, while the lookup key is derived from the raw term.
        string clean = GlossaryText.Clean(term);
        string key = GlossaryText.Key(term);

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        GameGlossaryEntryEntity? existing = await db.GameGlossaryEntries
            .FirstOrDefaultAsync(e => e.ContentId == contentId && e.TermKey == key, cancellationToken)
            .ConfigureAwait(false);

        // Works as an upsert: a missing row is created with its content id and key, then both
        // paths set the same fields below.
        if (existing == null)
        {
            existing = new GameGlossaryEntryEntity { ContentId = contentId, TermKey = key };
            db.GameGlossaryEntries.Add(existing);
        }

        existing.Term = clean;
        existing.Translation = translation.Trim();
        existing.Kind = (int)kind;
        // Marking the row edited ranks it first in ListAsync; use count is left as it was.
        existing.UserEdited = true;
        existing.Reviewed = true;   // an edit is the reviewer's own call
        existing.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ApproveAsync(int contentId, string term, CancellationToken cancellationToken = default)
    {
        string key = GlossaryText.Key(term);

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        GameGlossaryEntryEntity? existing = await db.GameGlossaryEntries
            .FirstOrDefaultAsync(e => e.ContentId == contentId && e.TermKey == key, cancellationToken)
            .ConfigureAwait(false);
        // An unknown term is ignored without error.
        if (existing == null) return;

        existing.Reviewed = true;   // everything else stays as it was
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<(int Added, int Updated)> ImportAsync(int contentId, IReadOnlyList<GlossaryEntry> entries, bool asPlayersOwn, CancellationToken cancellationToken = default)
    {
        if (entries.Count == 0) return (0, 0);

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        List<string> keys = entries.Select(e => e.Key).Distinct().ToList();
        Dictionary<string, GameGlossaryEntryEntity> existing = await db.GameGlossaryEntries
            .Where(e => e.ContentId == contentId && keys.Contains(e.TermKey))
            .ToDictionaryAsync(e => e.TermKey, cancellationToken)
            .ConfigureAwait(false);

        // Returned to the caller as the number of rows created and the number overwritten.
        int added = 0, updated = 0;
        foreach (GlossaryEntry entry in entries)
        {
            string key = entry.Key;
            if (existing.TryGetValue(key, out GameGlossaryEntryEntity? row))
            {
                // Without asPlayersOwn an existing row is never changed; with it, only a differing
                // translation, compared case- and culture-sensitively, triggers an overwrite.
                if (asPlayersOwn && !string.Equals(row.Translation, entry.Translation, StringComparison.Ordinal))
                {
                    row.Translation = entry.Translation.Trim();
                    row.Kind = (int)entry.Kind;
                    row.UserEdited = true;
                    row.Reviewed = true;   // the player accepting it is the review
                    row.UpdatedAtUtc = DateTime.UtcNow;
                    updated++;
                }
                continue;
            }

            // Imported rows start with no uses and count as reviewed whether or not they are the
            // player's own.
            var fresh = new GameGlossaryEntryEntity
            {
                ContentId = contentId,
                TermKey = key,
                Term = GlossaryText.Clean(entry.Term),
                Translation = entry.Translation.Trim(),
                Kind = (int)entry.Kind,
                UserEdited = asPlayersOwn,
                Uses = 0,
                UpdatedAtUtc = DateTime.UtcNow,
                Reviewed = true
            };
            db.GameGlossaryEntries.Add(fresh);
            // As in the agent merge, a repeated key then hits the branch above. For example, with
            // asPlayersOwn, entries for one key with translations "x" then "y" give one added and
            // one updated, ending with "y".
            existing[key] = fresh;
            added++;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return (added, updated);
    }

    public async Task FoldAsync(int contentId, string keepTerm, IReadOnlyList<string> otherTerms, CancellationToken cancellationToken = default)
    {
        string keepKey = GlossaryText.Key(keepTerm);
        // The kept key is removed from the list so the surviving row can never delete itself;
        // duplicates collapse.
        List<string> otherKeys = otherTerms
            .Select(GlossaryText.Key)
            .Where(k => k != keepKey)
            .Distinct()
            .ToList();
        // Nothing to fold means no database work at all.
        if (otherKeys.Count == 0) return;

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        GameGlossaryEntryEntity? keep = await db.GameGlossaryEntries
            .FirstOrDefaultAsync(e => e.ContentId == contentId && e.TermKey == keepKey, cancellationToken)
            .ConfigureAwait(false);

        List<GameGlossaryEntryEntity> others = await db.GameGlossaryEntries
            .Where(e => e.ContentId == contentId && otherKeys.Contains(e.TermKey))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // If the kept term has no row, the other rows are still deleted and their use counts are
        // lost.
        if (keep != null)
        {
            // Uses add up: a kept row with 2 and folded rows with 3 and 4 end with 9. Only the use
            // counts carry over, not the folded rows' translations.
            keep.Uses += others.Sum(o => o.Uses);
            keep.Reviewed = true;   // a deliberate merge is the review; the kept row's verdict stands
        }

        // Removal and the kept row's changes are saved in one SaveChanges.
        db.GameGlossaryEntries.RemoveRange(others);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int contentId, string term, CancellationToken cancellationToken = default)
    {
        string key = GlossaryText.Key(term);

        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteDeleteAsync runs a set-based delete in the database without loading rows, so no
        // SaveChanges is needed; a term with no row deletes nothing.
        await db.GameGlossaryEntries
            .Where(e => e.ContentId == contentId && e.TermKey == key)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task ClearAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using LorvedexDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Removes every entry for this game in a single statement; other games' rows are
        // untouched.
        await db.GameGlossaryEntries
            .Where(e => e.ContentId == contentId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The stored int is cast straight back to GlossaryKind. SpecifyKind labels the timestamp as
    /// UTC without shifting its clock value.
    /// </summary>
    private static GlossaryEntry ToDomain(GameGlossaryEntryEntity row) =>
        new(row.Term, row.Translation, (GlossaryKind)row.Kind, row.UserEdited, row.Uses,
            DateTime.SpecifyKind(row.UpdatedAtUtc, DateTimeKind.Utc),
            // Rows without a review flag are taken at their word.
            row.Reviewed ?? true);
}
