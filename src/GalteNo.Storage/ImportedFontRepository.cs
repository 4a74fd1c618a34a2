/*
 * Keeps a database record of each imported font and maps rows to and from the domain ImportedFont
 * value. Each method opens a context from the injected factory and disposes it before returning.
 * Reads use no change tracking, adds go through SaveChangesAsync, and removal runs as a direct
 * delete in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using GalteNo.Domain.Translation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class ImportedFontRepository : IImportedFontRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public ImportedFontRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Returns all fonts oldest first, with the ordering by import time done in the query itself.
    /// </summary>
    public async Task<IReadOnlyList<ImportedFont>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entities = await db.ImportedFonts
                .AsNoTracking()
                .OrderBy(f => f.ImportedAtUtc)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            return entities.Select(ToInfo).ToList();
        }
    }

    /// <summary>
    /// Looks up one font by its string id and returns null when no row matches.
    /// </summary>
    public async Task<ImportedFont?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.ImportedFonts
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == id, cancellationToken)
                .ConfigureAwait(false);
            return entity is null ? null : ToInfo(entity);
        }
    }

    /// <summary>
    /// Copies every field of the font into a new row and commits it. There is no lookup first, so
    /// this only ever inserts.
    /// </summary>
    public async Task AddAsync(ImportedFont font, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            db.ImportedFonts.Add(new ImportedFontEntity
            {
                Id = font.Id,
                DisplayName = font.DisplayName,
                FamilyName = font.FamilyName,
                FileName = font.FileName,
                SizeBytes = font.SizeBytes,
                ImportedAtUtc = font.ImportedAtUtc,
                HasPersianGlyphs = font.HasPersianGlyphs
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ExecuteDeleteAsync runs the DELETE in the database without loading or tracking the row, so
    /// no SaveChangesAsync is needed. It returns the affected row count, so false means no font had
    /// this id.
    /// </summary>
    public async Task<bool> RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var removed = await db.ImportedFonts
                .Where(f => f.Id == id)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
            return removed > 0;
        }
    }

    /// <summary>
    /// Forces the stored import time's Kind to UTC whatever Kind it was read with; only the Kind
    /// changes, not the clock value. The other fields pass through by position in the constructor's
    /// order.
    /// </summary>
    private static ImportedFont ToInfo(ImportedFontEntity e) =>
        new(e.Id, e.DisplayName, e.FamilyName, e.FileName, e.SizeBytes,
            DateTime.SpecifyKind(e.ImportedAtUtc, DateTimeKind.Utc), e.HasPersianGlyphs);
}
