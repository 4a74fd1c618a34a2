using System.Net.Http.Json;
using System.Text.Json;
using GalteNo.Common;

namespace GalteNo.Api;

/// <summary>One entry of the user's library on the site.</summary>
public sealed record SiteLibraryItem(int ContentId, DateTime AddedAtUtc, string Title, string PersianTitle, string CoverImageUrl, int? ReleaseYear, bool IsFavorite = false);

/// <summary>
/// The collections are carried as one raw JSON string rather than typed fields; UpdatedAtUtc is
/// null when the site reports no timestamp.
/// </summary>
public sealed record SiteCollections(string Json, DateTime? UpdatedAtUtc);

/// <summary>
/// One row per content item; TotalMinutes is whole minutes, and LastPlayedAtUtc may be null.
/// </summary>
public sealed record SitePlaytimeEntry(int ContentId, int TotalMinutes, DateTime? LastPlayedAtUtc);

/// <summary>Lightweight metadata for one shared translation version on the site.</summary>
public sealed record SharedTranslationInfo(
    int Id,
    string Contributor,
    string ProviderId,
    int LineCount,
    int ManualLineCount,
    int GlossaryCount,
    double Score,
    int DownloadCount,
    DateTime UpdatedAtUtc,
    bool HasAtmosphere = false);

/// <summary>Source/translation pair (with manual flag) of a shared version, for installing it locally.</summary>
public sealed record SharedLine(string Source, string Translation, bool Manual, int Uses);
