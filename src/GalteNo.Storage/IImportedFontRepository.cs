/*
 * Lists, fetches, adds and removes imported fonts, each identified by a string id.
 */
namespace GalteNo.Storage;

using GalteNo.Domain.Translation;

// The imported-fonts store: font files the user chose.
public interface IImportedFontRepository
{
    Task<IReadOnlyList<ImportedFont>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// GetAsync returns a nullable font, so callers must handle an id with no stored font.
    /// </summary>
    Task<ImportedFont?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task AddAsync(ImportedFont font, CancellationToken cancellationToken = default);
    Task<bool> RemoveAsync(string id, CancellationToken cancellationToken = default);
}
