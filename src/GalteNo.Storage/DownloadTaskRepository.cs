/*
 * Persists download tasks through an Entity Framework Core context factory and converts between
 * the domain DownloadTaskInfo record and the stored DownloadTaskEntity. Each public method creates
 * its own context, does one read or write and disposes it, so no tracked entities carry over
 * between calls. The download URL is the only field passed through the secret protector. ToEntity
 * protects it on insert, and ToInfo unprotects it when tasks are read back. Updates and deletes
 * look a task up by its Id and do nothing when no row matches.
 */
using Microsoft.EntityFrameworkCore;

using GalteNo.Common.Security;

using GalteNo.Domain.Downloads;

using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class DownloadTaskRepository : IDownloadTaskRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;
    private readonly ISecretProtector _protector;

    public DownloadTaskRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory, ISecretProtector protector)
    {
        _dbContextFactory = dbContextFactory;
        _protector = protector;
    }

    public async Task AddAsync(DownloadTaskInfo task, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // ToEntity protects the URL here, so the row written holds the protected form of the URL
        // instead of the plain text.
        db.DownloadTasks.Add(ToEntity(task, _protector));
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DownloadTaskInfo>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entities = await db.DownloadTasks
            .OrderByDescending(e => e.CreatedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Conversion runs after ToListAsync, so each Unprotect call happens in memory over the
        // loaded rows, which arrive newest CreatedAtUtc first.
        return entities.Select(row => ToInfo(row, _protector)).ToList();
    }

    public async Task UpdateAsync(DownloadTaskInfo task, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A missing Id ends the method without error or save, and the caller gets no signal that
        // nothing was updated.
        var existing = await db.DownloadTasks.FirstOrDefaultAsync(e => e.Id == task.Id, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            // Only progress and placement fields are copied. Url, titles, FileName, ContentId,
            // PartIndex, CoverImageUrl and CreatedAtUtc keep the values written by AddAsync.
            existing.Aria2Gid = task.Aria2Gid;
            existing.Status = task.Status;
            existing.RetryCount = task.RetryCount;
            existing.TotalBytes = task.TotalBytes;
            existing.CompletedBytes = task.CompletedBytes;
            existing.DestinationDirectory = task.DestinationDirectory;
            existing.AutoInstallOverride = task.AutoInstallOverride;
            existing.InstallSource = task.InstallSource;
            existing.HiddenFromList = task.HiddenFromList;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Deleting an Id that has no row saves nothing and raises no error.
        var existing = await db.DownloadTasks.FirstOrDefaultAsync(e => e.Id == taskId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            db.DownloadTasks.Remove(existing);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the stored row field for field. A null or empty Url is stored unchanged, and any
    /// other value goes through Protect first.
    /// </summary>
    private static DownloadTaskEntity ToEntity(DownloadTaskInfo info, ISecretProtector protector) =>
        new()
        {
            Id = info.Id,
            ContentId = info.ContentId,
            ContentTitle = info.ContentTitle,
            BoxTitle = info.BoxTitle,
            PartTitle = info.PartTitle,
            PartIndex = info.PartIndex,
            Url = string.IsNullOrEmpty(info.Url) ? info.Url : protector.Protect(info.Url),
            DestinationDirectory = info.DestinationDirectory,
            FileName = info.FileName,
            Aria2Gid = info.Aria2Gid,
            Status = info.Status,
            CreatedAtUtc = info.CreatedAtUtc,
            RetryCount = info.RetryCount,
            CoverImageUrl = info.CoverImageUrl,
            TotalBytes = info.TotalBytes,
            CompletedBytes = info.CompletedBytes,
            AutoInstallOverride = info.AutoInstallOverride,
            InstallSource = info.InstallSource,
            HiddenFromList = info.HiddenFromList
        };

    /// <summary>
    /// Rebuilds the domain record by position, so the argument order must match the
    /// DownloadTaskInfo constructor. A null result from Unprotect becomes an empty string, so the
    /// returned Url is never null.
    /// </summary>
    private static DownloadTaskInfo ToInfo(DownloadTaskEntity entity, ISecretProtector protector) =>
        new(
            entity.Id,
            entity.ContentId,
            entity.ContentTitle,
            entity.BoxTitle,
            entity.PartTitle,
            entity.PartIndex,
            protector.Unprotect(entity.Url) ?? string.Empty,
            entity.DestinationDirectory,
            entity.FileName,
            entity.Aria2Gid,
            entity.Status,
            entity.CreatedAtUtc,
            entity.RetryCount,
            entity.CoverImageUrl,
            entity.TotalBytes,
            entity.CompletedBytes,
            entity.AutoInstallOverride,
            entity.InstallSource,
            entity.HiddenFromList);
}
