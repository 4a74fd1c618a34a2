/*
 * Async contract to load and save the one TranslationSettings object; the load result is
 * non-nullable.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Translation;

namespace GalteNo.Storage;

public interface ITranslationSettingsRepository
{
    Task<TranslationSettings> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(
        TranslationSettings settings,
        CancellationToken cancellationToken = default);
}
