/*
 * Persists installation operations, one row per operation identified by a Guid, and maps them to
 * and from the domain InstallationOperation. Every method opens and disposes its own context from
 * the factory. An operation is inserted once with AddAsync, and UpdateAsync then rewrites its
 * progress fields as it moves along. The list of source task ids is held as a JSON array of Guids.
 * Reads find an operation by content id and box title together, or list all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using GalteNo.Domain.Installation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class InstallationOperationRepository : IInstallationOperationRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public InstallationOperationRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Matches on ContentId and BoxTitle together, so the same content with another box title is a
    /// separate operation. Returns null when nothing matches, and only the first row if several do.
    /// </summary>
    public async Task<InstallationOperation?> GetByContentAndBoxAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.InstallationOperations
                .FirstOrDefaultAsync(e => e.ContentId == contentId && e.BoxTitle == boxTitle, cancellationToken)
                .ConfigureAwait(false);
            return entity is null ? null : ToInfo(entity);
        }
    }

    /// <summary>
    /// Returns all operations newest first by creation time.
    /// </summary>
    public async Task<IReadOnlyList<InstallationOperation>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entities = await db.InstallationOperations
                .OrderByDescending(e => e.CreatedAtUtc)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            return entities.Select(ToInfo).ToList();
        }
    }

    /// <summary>
    /// Inserts the whole operation, including its creation time and the identity fields that
    /// UpdateAsync never changes.
    /// </summary>
    public async Task AddAsync(InstallationOperation operation, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            db.InstallationOperations.Add(ToEntity(operation));
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites only the fields that change as the operation progresses. Id, ContentId,
    /// ContentTitle, BoxTitle and CreatedAtUtc keep their inserted values. If no row has the
    /// operation's Id, the call does nothing and reports nothing, so the operation must have been
    /// added first.
    /// </summary>
    public async Task UpdateAsync(InstallationOperation operation, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.InstallationOperations
                .FirstOrDefaultAsync(e => e.Id == operation.Id, cancellationToken)
                .ConfigureAwait(false);
            if (entity is not null)
            {
                entity.State = operation.State;
                // The id list is reserialized in full on each update, replacing the stored array
                // rather than merging with it.
                entity.SourceTaskIdsJson = JsonSerializer.Serialize(operation.SourceTaskIds);
                entity.ExtractedDirectory = operation.ExtractedDirectory;
                entity.MountedIsoDriveLetter = operation.MountedIsoDriveLetter;
                entity.MountedIsoPath = operation.MountedIsoPath;
                entity.InstallerPath = operation.InstallerPath;
                entity.InstallerFrameworkType = operation.InstallerFrameworkType;
                entity.InstallerExitCode = operation.InstallerExitCode;
                entity.ErrorCode = operation.ErrorCode;
                entity.ErrorMessage = operation.ErrorMessage;
                entity.UpdatedAtUtc = operation.UpdatedAtUtc;
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Loads and then removes the row with this Id. A missing row leaves the database untouched
    /// without error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.InstallationOperations
                .FirstOrDefaultAsync(e => e.Id == id, cancellationToken)
                .ConfigureAwait(false);
            if (entity is not null)
            {
                db.InstallationOperations.Remove(entity);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Serializes SourceTaskIds as a JSON array of Guids, which DeserializeIds reads back.
    /// </summary>
    private static InstallationOperationEntity ToEntity(InstallationOperation info) => new()
    {
        Id = info.Id,
        ContentId = info.ContentId,
        ContentTitle = info.ContentTitle,
        BoxTitle = info.BoxTitle,
        State = info.State,
        SourceTaskIdsJson = JsonSerializer.Serialize(info.SourceTaskIds),
        ExtractedDirectory = info.ExtractedDirectory,
        MountedIsoDriveLetter = info.MountedIsoDriveLetter,
        MountedIsoPath = info.MountedIsoPath,
        InstallerPath = info.InstallerPath,
        InstallerFrameworkType = info.InstallerFrameworkType,
        InstallerExitCode = info.InstallerExitCode,
        ErrorCode = info.ErrorCode,
        ErrorMessage = info.ErrorMessage,
        CreatedAtUtc = info.CreatedAtUtc,
        UpdatedAtUtc = info.UpdatedAtUtc
    };

    /// <summary>
    /// Arguments are positional, and the constructor takes CreatedAtUtc and UpdatedAtUtc right
    /// after the id list, before the path and error fields. Reordering values of the same type here
    /// would silently misassign them. Timestamps are passed through with whatever Kind they were
    /// read with.
    /// </summary>
    private static InstallationOperation ToInfo(InstallationOperationEntity entity) => new(
        entity.Id,
        entity.ContentId,
        entity.ContentTitle,
        entity.BoxTitle,
        entity.State,
        DeserializeIds(entity.SourceTaskIdsJson),
        entity.CreatedAtUtc,
        entity.UpdatedAtUtc,
        entity.ExtractedDirectory,
        entity.MountedIsoDriveLetter,
        entity.MountedIsoPath,
        entity.InstallerPath,
        entity.InstallerFrameworkType,
        entity.InstallerExitCode,
        entity.ErrorCode,
        entity.ErrorMessage);

    /// <summary>
    /// The JSON literal null yields an empty list. Malformed text is not caught and throws
    /// JsonException from the read.
    /// </summary>
    private static List<Guid> DeserializeIds(string json) =>
        JsonSerializer.Deserialize<List<Guid>>(json) ?? new List<Guid>();
}
