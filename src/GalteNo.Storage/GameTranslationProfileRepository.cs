/*
 * Stores per-game translation settings in the database, one row per content id, and converts
 * between the domain profile and its flat entity form. Each public method opens its own context
 * from the injected factory and disposes it before returning, so no tracked state outlives a call.
 * OCR areas, capture areas and area profiles are held as JSON text. The capture region and the
 * atmosphere are each held as four nullable columns. The write helpers and the read helpers must
 * stay in step so that what UpsertAsync writes is what ToInfo reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using GalteNo.Domain.Translation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class GameTranslationProfileRepository : IGameTranslationProfileRepository
{
    /// <summary>
    /// The only field. Each call creates and disposes its own context from this factory, so an
    /// instance holds no per-call state.
    /// </summary>
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public GameTranslationProfileRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Finds the row whose ContentId matches and converts it. Returns null when there is none; if
    /// several rows matched, only the first one the query yields is used.
    /// </summary>
    public async Task<GameTranslationProfile?> GetByContentIdAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // ConfigureAwait(false) on the context also covers its asynchronous disposal, so disposal
        // does not resume on a captured context.
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.GameTranslationProfiles
                .FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken)
                .ConfigureAwait(false);
            return entity is null ? null : ToInfo(entity);
        }
    }

    /// <summary>
    /// Loads every row without change tracking, since the entities are only read and converted.
    /// Results come back in whatever order the database yields them.
    /// </summary>
    public async Task<IReadOnlyList<GameTranslationProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entities = await db.GameTranslationProfiles
                .AsNoTracking()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            return entities.Select(ToInfo).ToList();
        }
    }

    /// <summary>
    /// Inserts a new row when no row has the profile's ContentId, otherwise overwrites that row's
    /// settings in place. Either way, a single SaveChangesAsync commits the change.
    /// </summary>
    public async Task UpsertAsync(GameTranslationProfile profile, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.GameTranslationProfiles
                .FirstOrDefaultAsync(e => e.ContentId == profile.ContentId, cancellationToken)
                .ConfigureAwait(false);
            if (entity is null)
            {
                db.GameTranslationProfiles.Add(ToEntity(profile));
            }
            else
            {
                // This field-by-field copy must match ToEntity: a column added there but not here
                // would be written on first insert and never updated afterwards. ContentId is the
                // lookup key and is left unchanged.
                entity.Enabled = profile.Enabled;
                entity.SourceLanguage = profile.SourceLanguage;
                entity.TargetLanguage = profile.TargetLanguage;
                entity.OcrAreasJson = JsonSerializer.Serialize(profile.OcrAreas);
                entity.LastConfiguredAtUtc = profile.LastConfiguredAtUtc;
                // A null CaptureRegion clears all four columns, and ToRegion only rebuilds a
                // region when all four are set.
                entity.CaptureRegionLeft = profile.CaptureRegion?.Left;
                entity.CaptureRegionTop = profile.CaptureRegion?.Top;
                entity.CaptureRegionWidth = profile.CaptureRegion?.Width;
                entity.CaptureRegionHeight = profile.CaptureRegion?.Height;
                entity.CaptureAreasJson = SerializeAreas(profile.Areas);
                entity.AreaProfilesJson = SerializeProfiles(profile.Profiles);
                // The enum is stored as its integer value, or as null when no override is set.
                entity.ProviderOverride = profile.ProviderOverride.HasValue ? (int?)profile.ProviderOverride.Value : null;
                ApplyAtmosphere(entity, profile.Atmosphere);
            }

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the row with this ContentId. When none exists, nothing is saved and the call returns
    /// without error.
    /// </summary>
    public async Task DeleteAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var entity = await db.GameTranslationProfiles
                .FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken)
                .ConfigureAwait(false);
            if (entity is not null)
            {
                db.GameTranslationProfiles.Remove(entity);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds a new entity for insertion with the same mapping as the update branch of UpsertAsync,
    /// including the atmosphere columns that ApplyAtmosphere sets there.
    /// </summary>
    private static GameTranslationProfileEntity ToEntity(GameTranslationProfile profile) => new()
    {
        ContentId = profile.ContentId,
        Enabled = profile.Enabled,
        SourceLanguage = profile.SourceLanguage,
        TargetLanguage = profile.TargetLanguage,
        OcrAreasJson = JsonSerializer.Serialize(profile.OcrAreas),
        LastConfiguredAtUtc = profile.LastConfiguredAtUtc,
        CaptureRegionLeft = profile.CaptureRegion?.Left,
        CaptureRegionTop = profile.CaptureRegion?.Top,
        CaptureRegionWidth = profile.CaptureRegion?.Width,
        CaptureRegionHeight = profile.CaptureRegion?.Height,
        CaptureAreasJson = SerializeAreas(profile.Areas),
        AreaProfilesJson = SerializeProfiles(profile.Profiles),
        ProviderOverride = profile.ProviderOverride.HasValue ? (int?)profile.ProviderOverride.Value : null,
        AtmosphereDescription = profile.Atmosphere?.Description,
        AtmosphereBrief = profile.Atmosphere?.Brief,
        AtmosphereAuto = profile.Atmosphere?.IsAuto,
        AtmosphereUpdatedUtc = profile.Atmosphere?.UpdatedUtc
    };

    /// <summary>
    /// A null atmosphere sets all four columns to null, which ReadAtmosphere reads back as no
    /// atmosphere.
    /// </summary>
    private static void ApplyAtmosphere(GameTranslationProfileEntity entity, GameAtmosphere? atmosphere)
    {
        entity.AtmosphereDescription = atmosphere?.Description;
        entity.AtmosphereBrief = atmosphere?.Brief;
        entity.AtmosphereAuto = atmosphere?.IsAuto;
        entity.AtmosphereUpdatedUtc = atmosphere?.UpdatedUtc;
    }

    /// <summary>
    /// Rebuilds the atmosphere only when Description or Brief is present, so a row with only the
    /// flag or timestamp set reads as null. Missing text becomes empty, a missing flag defaults to
    /// true and a missing timestamp becomes the current UTC time. The result is marked as UTC
    /// whatever Kind the stored value had.
    /// </summary>
    private static GameAtmosphere? ReadAtmosphere(GameTranslationProfileEntity entity) =>
        entity.AtmosphereDescription is not null || entity.AtmosphereBrief is not null
            ? new GameAtmosphere(
                entity.AtmosphereDescription ?? string.Empty,
                entity.AtmosphereBrief ?? string.Empty,
                entity.AtmosphereAuto ?? true,
                DateTime.SpecifyKind(entity.AtmosphereUpdatedUtc ?? DateTime.UtcNow, DateTimeKind.Utc))
            : null;

    /// <summary>
    /// Converts a row to the domain profile, passing arguments by position. The provider override
    /// survives only if its stored integer is a defined TranslationProviderKind member; any other
    /// integer reads back as null, the same as no override.
    /// </summary>
    private static GameTranslationProfile ToInfo(GameTranslationProfileEntity entity) => new(
        entity.ContentId,
        entity.Enabled,
        entity.SourceLanguage,
        entity.TargetLanguage,
        DeserializeAreas(entity.OcrAreasJson),
        entity.LastConfiguredAtUtc,
        ToRegion(entity),
        DeserializeCaptureAreas(entity.CaptureAreasJson),
        DeserializeProfiles(entity.AreaProfilesJson),
        entity.ProviderOverride is int id && Enum.IsDefined((TranslationProviderKind)id)
            ? (TranslationProviderKind?)id
            : null,
        ReadAtmosphere(entity));

    /// <summary>
    /// The property pattern yields a region only when all four columns are non-null. If any one is
    /// null, for example Width, the result is null.
    /// </summary>
    private static NormalizedCaptureRegion? ToRegion(GameTranslationProfileEntity entity) =>
        entity is { CaptureRegionLeft: { } left, CaptureRegionTop: { } top, CaptureRegionWidth: { } width, CaptureRegionHeight: { } height }
            ? new NormalizedCaptureRegion(left, top, width, height)
            : null;

    /// <summary>
    /// Writes null instead of JSON for a missing set and for a set of exactly one item whose name
    /// equals the fixed literal below, so that set reads back as null from DeserializeProfiles. Any
    /// other set is stored as JSON, including one with a single differently named item.
    /// </summary>
    private static string? SerializeProfiles(AreaProfiles? profiles) =>
        profiles is not null && !(profiles.Items.Count == 1 && profiles.Items[0].Name == "پیش\u200Cفرض")
            ? JsonSerializer.Serialize(profiles)
            : null;

    /// <summary>
    /// Returns null for blank text or malformed JSON rather than failing the whole load.
    /// </summary>
    private static AreaProfiles? DeserializeProfiles(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<AreaProfiles>(json);
            // The parsed items and active index are passed back through AreaProfiles.Create rather
            // than used as deserialized.
            return parsed is null ? null : AreaProfiles.Create(parsed.Items, parsed.ActiveIndex);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A whole-window selection is stored as null, the same as a missing one.
    /// </summary>
    private static string? SerializeAreas(CaptureAreas? areas) =>
        areas is not null && !areas.IsWholeWindow ? JsonSerializer.Serialize(areas) : null;

    /// <summary>
    /// Blank or malformed text gives null, as in DeserializeProfiles.
    /// </summary>
    private static CaptureAreas? DeserializeCaptureAreas(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<CaptureAreas>(json);
            // The parsed includes and excludes are rebuilt through CaptureAreas.Create.
            return parsed is null ? null : CaptureAreas.Create(parsed.Includes, parsed.Excludes);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the two helpers above, this one catches nothing, so malformed JSON throws
    /// JsonException out of the calling read. The JSON literal null yields an empty list.
    /// </summary>
    private static List<OcrAreaDefinition> DeserializeAreas(string json) =>
        JsonSerializer.Deserialize<List<OcrAreaDefinition>>(json) ?? new List<OcrAreaDefinition>();
}
