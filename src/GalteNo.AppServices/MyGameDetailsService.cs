/*
 * Builds the details view for one game in the user's library by combining the stored library row
 * with the cached catalogue summary, an on-disk executable check, play sessions, the translation
 * profile, lifecycle operations, download tasks and any cached store detail. GetAsync reads only
 * these sources. RefreshEditorialAsync fetches a fresh store detail through the detail service.
 * Both reduce a ContentDetail to a GameEditorial with EditorialOf, which trims and de-duplicates
 * its lists and returns null when nothing useful is left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteNo.Common;
using GalteNo.Common.Formatting;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The detail service's <see cref="ContentDetail"/> reduced to the described
/// metadata view, or null when the detail carries nothing worth saving.
/// </summary>
public sealed record GameEditorial(
	IReadOnlyList<string> Genres,
	int? ReleaseYear,
	string Synopsis,
	string AgeRating,
	IReadOnlyList<string>? Gallery = null,
	string? EnglishTitle = null,
	// The specs block, cleaned to the developer/publisher/platform signals.
	IReadOnlyList<string>? Developers = null,
	IReadOnlyList<string>? Publishers = null,
	IReadOnlyList<string>? Platforms = null,
	// The feature list and origin countries.
	IReadOnlyList<string>? Features = null,
	IReadOnlyList<string>? Countries = null,
	// The variant's version label, when the catalogue names one.
	string? GameVersion = null)
{
	/// <summary>
	/// These fall back to shared empty arrays, so callers can count or enumerate without checking
	/// for null.
	/// </summary>
	public IReadOnlyList<string> DeveloperList => Developers ?? System.Array.Empty<string>();
	public IReadOnlyList<string> PublisherList => Publishers ?? System.Array.Empty<string>();
	public IReadOnlyList<string> PlatformList => Platforms ?? System.Array.Empty<string>();
	public IReadOnlyList<string> FeatureList => Features ?? System.Array.Empty<string>();
	public IReadOnlyList<string> CountryList => Countries ?? System.Array.Empty<string>();

	public IReadOnlyList<string> Images => Gallery ?? System.Array.Empty<string>();
	/// <summary>
	/// CountryList and GameVersion are not checked here, so a record holding only countries or a
	/// version counts as empty and is dropped.
	/// </summary>
	public bool HasAny => Genres.Count > 0 || ReleaseYear is not null ||
		Synopsis.Length > 0 || !string.IsNullOrWhiteSpace(AgeRating) ||
		Images.Count > 0 || DeveloperList.Count > 0 ||
		PublisherList.Count > 0 || PlatformList.Count > 0 ||
		FeatureList.Count > 0 || !string.IsNullOrWhiteSpace(EnglishTitle);
}

/// <summary>
/// Assembles the My-Games details view from local state only: the stored
/// library row, the installed copy on disk, the recent play sessions, and any
/// cached store detail. Refreshing the cached detail is a separate on-demand
/// call so opening a game never touches the network.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class MyGameDetailsService : IMyGameDetailsService
{
	/// <summary>
	/// Caps how many of the newest sessions the view carries.
	/// </summary>
	private const int RecentSessionCount = 10;

	private readonly ILibraryService _library;
	private readonly IContentCacheRepository _cache;
	private readonly IPlaySessionService _playSessions;
	private readonly IGameTranslationProfileRepository _profiles;
	private readonly IInstalledGameStateChecker _stateChecker;
	private readonly IGameLifecycleService _lifecycle;
	private readonly IContentDetailCacheRepository? _detailCache;
	private readonly IContentDetailService? _detailService;
	private readonly IDownloadManagerService _downloads;

	public MyGameDetailsService(
		ILibraryService library,
		IContentCacheRepository cache,
		IPlaySessionService playSessions,
		IGameTranslationProfileRepository profiles,
		IInstalledGameStateChecker stateChecker,
		IGameLifecycleService lifecycle,
		IContentDetailCacheRepository? detailCache,
		IContentDetailService? detailService,
		IDownloadManagerService downloads)
	{
		_library = library;
		_cache = cache;
		_playSessions = playSessions;
		_profiles = profiles;
		_stateChecker = stateChecker;
		_lifecycle = lifecycle;
		_detailCache = detailCache;
		_detailService = detailService;
		_downloads = downloads;
	}

	/// <summary>
	/// Returns null when the id is not in the library. Both the library and the catalogue are
	/// loaded in full and scanned in memory for the matching id.
	/// </summary>
	public async Task<LocalGameDetails?> GetAsync(
		int contentId, CancellationToken cancellationToken = default)
	{
		IReadOnlyList<LibraryItem> items =
			await _library.GetLibraryAsync(cancellationToken)
				.ConfigureAwait(false);
		LibraryItem? item = items.FirstOrDefault(i => i.ContentId == contentId);
		if (item is null)
		{
			return null;
		}

		// The summary stays null when the game is missing from the cached catalogue.
		ContentSummary? summary = (await _cache.GetAllAsync(cancellationToken).ConfigureAwait(false))
			.FirstOrDefault(c => c.Id == contentId);
		InstalledGame? installed = item.InstalledGame;
		// The state checker runs only for an installed copy. A failure result marks the executable
		// as missing, and a game with no installed copy is never flagged.
		bool executableMissing = installed is not null
			&& (await _stateChecker.CheckAsync(installed, cancellationToken).ConfigureAwait(false)).IsFailure;

		GamePlaytime playtime = await _playSessions.GetGamePlaytimeAsync(contentId, cancellationToken)
			.ConfigureAwait(false);
		IReadOnlyList<GalteNo.Domain.Playtime.PlaySession> recent =
			(await _playSessions.GetSessionsAsync(contentId, cancellationToken).ConfigureAwait(false))
				.OrderByDescending(s => s.StartedAtUtc).Take(RecentSessionCount).ToList();
		GalteNo.Domain.Translation.GameTranslationProfile? profile =
			await _profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);

		// An install in flight has no row yet; surface it as the running state.
		bool installing = installed is null && (await _lifecycle.GetOperationsAsync(cancellationToken).ConfigureAwait(false))
			.Any(o => o.ContentId == contentId && MyGamesLogic.IsInstallingState(o.State));
		// This is a synchronous lookup of currently running ids, unlike the awaited calls around
		// it.
		bool running = _playSessions.GetRunningContentIds().Contains(contentId);
		// The installed copy's last-played time takes precedence, and the playtime summary's last
		// start is used only when that is null.
		DateTime? lastPlayed = installed?.LastPlayedAtUtc ?? playtime.LastStartedAtUtc;
		// Title precedence is the library row's Persian title, then the catalogue's Persian title,
		// then the library row's content title.
		string title = item.PersianTitle ?? summary?.PersianTitle ?? item.ContentTitle;

		// These facts feed MyGamesLogic.BadgeFor. A game counts as downloading when any download
		// task for it has the status "Active" or "Queued", and as downloaded once at least one
		// part has completed.
		GameFacts facts = new(contentId, title, running, installed is not null, executableMissing, installing,
			ReadyToInstall: item.ReadyForManualInstallOperationId is not null,
			IsDownloaded: item.CompletedPartsCount > 0,
			IsDownloading: (await _downloads.GetAllAsync(cancellationToken).ConfigureAwait(false))
				.Any(t => t.ContentId == contentId && t.Status is "Active" or "Queued"),
			item.IsFavorite, item.TotalSizeBytes, item.LastDownloadedAtUtc, lastPlayed, playtime.TotalSeconds,
			IsExternal: installed?.IsExternal ?? false);

		// The detail cache is optional, so without it the editorial section is simply null.
		ContentDetail? cachedDetail = _detailCache is null
			? null
			: await _detailCache.GetAsync(contentId, cancellationToken).ConfigureAwait(false);

		// The cover falls back from the library row to the catalogue to an external cover path,
		// then to an empty string. The translation area count is the number of included areas.
		// Without areas it is 1 when a capture region exists, else 0.
		return new LocalGameDetails(
			contentId,
			title,
			item.CoverImageUrl ?? summary?.CoverImageUrl ?? installed?.ExternalCoverPath ?? string.Empty,
			MyGamesLogic.BadgeFor(facts),
			installed is not null,
			running,
			item.IsFavorite,
			installed?.InstallPath,
			installed?.ExecutablePath,
			installed?.InstalledVersion ?? item.DownloadedBoxTitle ?? string.Empty,
			installed?.InstalledAtUtc,
			item.ContentFolderPath,
			item.TotalSizeBytes,
			playtime.Total,
			playtime.SessionCount,
			lastPlayed,
			recent,
			profile is not null,
			profile?.Areas?.Includes.Count ?? (profile?.CaptureRegion is null ? 0 : 1),
			facts.IsExternal,
			cachedDetail is null ? null : EditorialOf(cachedDetail));
	}

	public async Task<GameEditorial?> RefreshEditorialAsync(
		int contentId, CancellationToken cancellationToken = default)
	{
		// Non-positive ids return null without calling the detail service.
		if (contentId <= 0)
		{
			return null;
		}
		Result<ContentDetail> detail = await _detailService!
			.GetDetailAsync(contentId, cancellationToken).ConfigureAwait(false);
		// A failed detail result yields null rather than an error.
		return detail.IsSuccess ? EditorialOf(detail.Value) : null;
	}

	/// <summary>
	/// Drops blank entries, trims the rest, and removes case-insensitive duplicates while keeping
	/// the first spelling, so [" Valve", "valve", ""] becomes ["Valve"].
	/// </summary>
	private static List<string> Clean(IEnumerable<string> values) => values
			.Where(v => !string.IsNullOrWhiteSpace(v))
			.Select(v => v.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

	/// <summary>
	/// Genres are trimmed but not de-duplicated. Gallery entries only have blanks removed and are
	/// not trimmed. The HTML description is converted to plain text.
	/// </summary>
	private static GameEditorial? EditorialOf(ContentDetail detail)
	{
		GameEditorial editorial = new(
			detail.Genres.Where(g => !string.IsNullOrWhiteSpace(g))
				.Select(g => g.Trim()).ToList(),
			detail.ReleaseYear,
			PlainText.FromHtml(detail.Description),
			detail.AgeRating,
			detail.Gallery.Where(g => !string.IsNullOrWhiteSpace(g)).ToList(),
			// When the store gives a Persian title, its plain title is kept
			// as the English title.
			string.IsNullOrWhiteSpace(detail.PersianTitle) ? null : detail.Title,
			Clean(detail.Specifications.Developers),
			Clean(detail.Specifications.Publishers),
			Clean(detail.Platforms),
			Clean(detail.Features),
			Clean(detail.Specifications.Countries),
			detail.GameVersion);
		// Returning null here lets callers treat a detail with no useful content the same as
		// having no detail at all.
		return editorial.HasAny ? editorial : null;
	}
}
