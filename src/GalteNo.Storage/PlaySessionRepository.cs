namespace GalteNo.Storage;

using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Playtime;
using GalteNo.Storage.Entities;

internal sealed class PlaySessionRepository : IPlaySessionRepository
{
    /// <summary>
    /// The factory is kept instead of a single context, so each call gets a new, short-lived
    /// context.
    /// </summary>
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public PlaySessionRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task AddAsync(PlaySession session, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The whole session is written once here; later changes go through UpdateAsync, which
        // rewrites only the end-related fields.
        db.PlaySessions.Add(ToEntity(session));
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAsync(PlaySession session, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row is loaded with tracking so that the assignments below are saved as an update of
        // that row.
        var entity = await db.PlaySessions.FirstOrDefaultAsync(e => e.Id == session.Id, cancellationToken).ConfigureAwait(false);
        // A session id with no stored row is ignored and does not raise an error.
        if (entity is null) return;

        // Only the fields that change while a session runs or ends are copied; ContentId, start
        // time, launch source and process fields keep the values from AddAsync.
        entity.EndedAtUtc = session.EndedAtUtc;
        entity.LastSeenAtUtc = session.LastSeenAtUtc;
        entity.DurationSeconds = session.DurationSeconds;
        // A null end reason is stored as null; otherwise the enum name is stored.
        entity.EndReason = session.EndReason?.ToString();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.PlaySessions.FirstOrDefaultAsync(e => e.Id == id, cancellationToken).ConfigureAwait(false);
        if (entity is null) return;

        db.PlaySessions.Remove(entity);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PlaySession>> GetOpenAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A session counts as open while its end time is null; AsNoTracking fits because the
        // results are only read.
        var entities = await db.PlaySessions
            .AsNoTracking()
            .Where(e => e.EndedAtUtc == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(ToDomain).ToList();
    }

    public async Task<IReadOnlyList<PlaySession>> GetByContentAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entities = await db.PlaySessions
            .AsNoTracking()
            .Where(e => e.ContentId == contentId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Sorting happens in memory after the filtered rows are loaded, with the newest start
        // first.
        return entities
            .OrderByDescending(e => e.StartedAtUtc)
            .Select(ToDomain)
            .ToList();
    }

    public async Task<IReadOnlyList<PlaySession>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entities = await db.PlaySessions
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Every row is loaded and then sorted in memory with the newest start first, the same
        // order as GetByContentAsync.
        return entities.OrderByDescending(e => e.StartedAtUtc).Select(ToDomain).ToList();
    }

    private static PlaySessionEntity ToEntity(PlaySession s) => new()
    {
        Id = s.Id,
        ContentId = s.ContentId,
        StartedAtUtc = s.StartedAtUtc,
        EndedAtUtc = s.EndedAtUtc,
        LastSeenAtUtc = s.LastSeenAtUtc,
        DurationSeconds = s.DurationSeconds,
        EndReason = s.EndReason?.ToString(),
        LaunchSource = s.LaunchSource.ToString(),
        ProcessId = s.ProcessId,
        ProcessStartTimeUtc = s.ProcessStartTimeUtc,
    };

    /// <summary>
    /// Stored times come back with an unspecified kind, so each is marked as UTC again. An
    /// unreadable end reason becomes null and an unreadable launch source becomes LibraryButton, so a bad
    /// stored value never makes reading fail.
    /// </summary>
    private static PlaySession ToDomain(PlaySessionEntity e) => new(
        Id: e.Id,
        ContentId: e.ContentId,
        StartedAtUtc: DateTime.SpecifyKind(e.StartedAtUtc, DateTimeKind.Utc),
        EndedAtUtc: e.EndedAtUtc.HasValue ? DateTime.SpecifyKind(e.EndedAtUtc.Value, DateTimeKind.Utc) : null,
        LastSeenAtUtc: DateTime.SpecifyKind(e.LastSeenAtUtc, DateTimeKind.Utc),
        DurationSeconds: e.DurationSeconds,
        EndReason: Enum.TryParse<PlaySessionEndReason>(e.EndReason, out var reason) ? reason : null,
        LaunchSource: Enum.TryParse<PlayLaunchSource>(e.LaunchSource, out var src) ? src : PlayLaunchSource.LibraryButton,
        ProcessId: e.ProcessId,
        ProcessStartTimeUtc: DateTime.SpecifyKind(e.ProcessStartTimeUtc, DateTimeKind.Utc));
}
