using Microsoft.EntityFrameworkCore;
using GalteNo.Common.Security;
using GalteNo.Domain.Translation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

/// <summary>
/// Translation settings live in one row with id 1. The API key and the provider profiles are stored
/// only in protected form; the rest as given.
/// </summary>
internal sealed class TranslationSettingsRepository : ITranslationSettingsRepository
{
    private const int SingletonRowId = 1;

    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;
    private readonly ISecretProtector _protector;

    public TranslationSettingsRepository(
        IDbContextFactory<LorvedexDbContext> dbContextFactory,
        ISecretProtector protector)
    {
        _dbContextFactory = dbContextFactory;
        _protector = protector;
    }

    public async Task<TranslationSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.TranslationSettings.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);
        // With no saved row yet, defaults are returned without writing anything.
        if (entity is null)
        {
            return TranslationSettings.Default;
        }

        // Columns of the nullable tail are null on rows saved before they existed; each falls back
        // to its own default.
        var defaults = TranslationSettings.Default;
        var profilesJson = _protector.Unprotect(entity.ProviderProfilesProtected);
        return new TranslationSettings(
            (TranslationProviderKind)entity.Provider,
            _protector.Unprotect(entity.ApiKey),
            (TranslationSpeedPreset)entity.SpeedPreset,
            entity.MinIntervalMs,
            entity.FontFamilyId,
            (TranslationFontWeight)entity.FontWeight,
            entity.FontSizePx,
            unchecked((uint)entity.TextColorArgb),
            unchecked((uint)entity.BackgroundColorArgb),
            (TranslationCaptureAreaMode)entity.CaptureAreaMode,
            entity.MinConfidence,
            entity.KeepConfidence,
            entity.WordMinConfidence,
            entity.MinWordCoverage,
            entity.SameTextSimilarity,
            (TranslationOcrEngine)entity.OcrEngine,
            entity.OcrThreads,
            entity.AutoTextStyle,
            (TranslationTextAlignment)entity.TextAlignment,
            entity.ProviderModel,
            entity.ProviderBaseUrl,
            entity.AutoBorderless,
            entity.Hotkeys,
            profilesJson is null ? null : ProviderProfiles.Parse(profilesJson),
            entity.FontScale ?? defaults.FontScale,
            entity.HotkeySound ?? defaults.HotkeySound,
            entity.TranslatorEnabled ?? defaults.TranslatorEnabled,
            entity.ShareTranslations ?? defaults.ShareTranslations,
            entity.AutoPrepareAtmosphere ?? defaults.AutoPrepareAtmosphere);
    }

    /// <summary>
    /// Upsert of the singleton row, overwritten in full. A null or empty key is stored as it is.
    /// </summary>
    public async Task SaveAsync(TranslationSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.TranslationSettings
            .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);
        if (entity is null)
        {
            entity = new TranslationSettingsEntity { Id = SingletonRowId };
            db.TranslationSettings.Add(entity);
        }

        entity.Provider = (int)settings.Provider;
        entity.ApiKey = string.IsNullOrEmpty(settings.ApiKey) ? settings.ApiKey : _protector.Protect(settings.ApiKey);
        entity.SpeedPreset = (int)settings.SpeedPreset;
        entity.MinIntervalMs = settings.MinIntervalMs;
        entity.FontFamilyId = settings.FontFamilyId;
        entity.FontWeight = (int)settings.FontWeight;
        entity.FontSizePx = settings.FontSizePx;
        entity.TextColorArgb = unchecked((int)settings.TextColorArgb);
        entity.BackgroundColorArgb = unchecked((int)settings.BackgroundColorArgb);
        entity.CaptureAreaMode = (int)settings.CaptureAreaMode;
        entity.MinConfidence = settings.MinConfidence;
        entity.KeepConfidence = settings.KeepConfidence;
        entity.WordMinConfidence = settings.WordMinConfidence;
        entity.MinWordCoverage = settings.MinWordCoverage;
        entity.SameTextSimilarity = settings.SameTextSimilarity;
        entity.OcrEngine = (int)settings.OcrEngine;
        entity.OcrThreads = settings.OcrThreads;
        entity.AutoTextStyle = settings.AutoTextStyle;
        entity.TextAlignment = (int)settings.TextAlignment;
        entity.ProviderModel = settings.ProviderModel;
        entity.ProviderBaseUrl = settings.ProviderBaseUrl;
        entity.AutoBorderless = settings.AutoBorderless;
        entity.Hotkeys = settings.Hotkeys;
        entity.ProviderProfilesProtected = settings.Providers is null ? null : _protector.Protect(settings.Providers.Serialize());
        entity.FontScale = settings.FontScale;
        entity.HotkeySound = settings.HotkeySound;
        entity.TranslatorEnabled = settings.TranslatorEnabled;
        entity.ShareTranslations = settings.ShareTranslations;
        entity.AutoPrepareAtmosphere = settings.AutoPrepareAtmosphere;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
