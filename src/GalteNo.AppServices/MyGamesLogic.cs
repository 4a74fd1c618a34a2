using GalteNo.Domain.Library;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Pure decisions behind the "my games" screen. Kept apart from the screen so
/// the badge, the filters, the search and the sort can be unit tested without
/// WPF, the file system or the Storage Database.
/// </summary>
public static class MyGamesLogic
{
    private static readonly HashSet<string> InstallingStates = new(StringComparer.Ordinal)
    {
        "Pending", "ValidatingArchive",
        "PreparingPrerequisites", "Extracting",
        "DetectingInstaller", "MountingImage",
        "Installing", "VerifyingInstallation",
        "DetectingExecutable"
    };

    public static bool IsInstallingState(string state) => InstallingStates.Contains(state);

    /// <summary>
    /// The single badge for a game card. Not a pile of flags: the owning layer
    /// decides first, then the access layer, and nothing downstream can override
    /// it.
    /// </summary>
    public static GameBadge BadgeFor(GameFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (facts.IsRunning)
        {
            return GameBadge.Running;
        }

        // Running and installing come first, so a game in either state never shows an install or
        // file badge, whatever its other flags say.
        if (facts.IsInstalling)
        {
            return GameBadge.Installing;
        }

        // A verified installation whose executable has since gone missing must
        // say so, and it must not silently drop back to a downloadable item.
        if (facts.IsInstalled && facts.ExecutableMissing)
        {
            return GameBadge.MissingFile;
        }

        // Claimed on this computer but nothing confirmed it landed.
        if (!facts.IsInstalled && facts.ReadyToInstall)
        {
            return GameBadge.ReadyToInstall;
        }

        if (facts.IsInstalled)
        {
            // External wins only when the game is installed. An external flag on a game that is
            // not installed falls through to the download and account checks.
            return facts.IsExternal ? GameBadge.External : GameBadge.Installed;
        }

        if (facts.IsDownloaded)
        {
            return GameBadge.DownloadedOnly;
        }

        if (facts.IsDownloading)
        {
            return GameBadge.Downloading;
        }

        return facts.IsAccountOnly ? GameBadge.InAccount : GameBadge.None;
    }

    /// <summary>
    /// Whether a game satisfies a filter. A hidden game matches only the hidden
    /// filter, so it is gone from every other list without being deleted.
    /// </summary>
    public static bool Matches(MyGamesFilter filter, GameFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The hidden check comes before the switch, so a hidden game drops out of every other
        // list, All included, which would otherwise return true for it.
        if (facts.IsHidden)
        {
            return filter == MyGamesFilter.Hidden;
        }

        return filter switch
        {
            MyGamesFilter.Hidden => false,
            MyGamesFilter.NeedsUpdate => facts.UpdateAvailable && (facts.IsInstalled || facts.IsDownloaded),
            MyGamesFilter.NeverPlayed => IsNeverPlayed(facts),
            MyGamesFilter.MissingFile => facts.IsInstalled && facts.ExecutableMissing,
            MyGamesFilter.External => facts.IsInstalled && facts.IsExternal,
            MyGamesFilter.Installed => facts.IsInstalled,
            MyGamesFilter.DownloadedNotInstalled => facts.IsDownloaded && !facts.IsInstalled,
            MyGamesFilter.Downloading => facts.IsDownloading,
            MyGamesFilter.Favorites => facts.IsFavorite,
            MyGamesFilter.InAccount => facts.InSiteLibrary,
            _ => true
        };
    }

    public static bool IsNeverPlayed(GameFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        return (facts.IsInstalled || facts.IsDownloaded) && facts.PlayedSeconds == 0
               && !facts.LastPlayedUtc.HasValue && !facts.IsHidden;
    }

    /// <summary>Most recent of the three local timestamps this list trusts.</summary>
    public static DateTime LastActivityUtc(GameFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Missing play or install times count as DateTime.MinValue, so they never win. A game with
        // only a download time sorts by that time.
        return new[] { facts.LastPlayedUtc ?? DateTime.MinValue, facts.InstalledAtUtc ?? DateTime.MinValue, facts.DownloadedAtUtc }.Max();
    }

    /// <summary>
    /// How many games each filter would show, computed from one snapshot so the
    /// counters can never be wrong on their own.
    /// </summary>
    public static IReadOnlyDictionary<MyGamesFilter, int> Counts(IReadOnlyCollection<GameFacts> all) =>
        Enum.GetValues<MyGamesFilter>().ToDictionary(f => f, f => all.Count(g => Matches(f, g)));

    /// <summary>
    /// Applies filter, search and sort to one snapshot.
    /// </summary>
    public static IReadOnlyList<GameFacts> Apply(IEnumerable<GameFacts> all, MyGamesFilter filter, MyGamesSort sort, string? search)
    {
        var result = all.Where(g => Matches(filter, g));
        if (!string.IsNullOrWhiteSpace(search))
        {
            var needle = search.Trim();
            result = result.Where(g => g.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                       || g.AlternateTitle?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true);
        }

        IOrderedEnumerable<GameFacts> ordered = sort switch
        {
            MyGamesSort.Title => result.OrderBy(g => g.Title, StringComparer.CurrentCulture),
            MyGamesSort.Size => result.OrderByDescending(g => g.SizeBytes),
            MyGamesSort.LastPlayed => result.OrderByDescending(g => g.LastPlayedUtc.HasValue).ThenByDescending(g => g.LastPlayedUtc),
            MyGamesSort.MostPlayed => result.OrderByDescending(g => g.PlayedSeconds),
            MyGamesSort.InstallDate => result.OrderByDescending(g => g.InstalledAtUtc.HasValue).ThenByDescending(g => g.InstalledAtUtc),
            MyGamesSort.ReleaseDate => result.OrderByDescending(g => g.ReleaseYear.HasValue).ThenByDescending(g => g.ReleaseYear),
            MyGamesSort.RecentActivity => result.OrderByDescending(LastActivityUtc),
            _ => result.OrderByDescending(g => g.DownloadedAtUtc)
        };
        // Ties on the chosen key fall back to title and then ContentId, so two games with equal
        // title and key still keep one fixed order between refreshes.
        return ordered.ThenBy(g => g.Title, StringComparer.CurrentCulture).ThenBy(g => g.ContentId).ToList();
    }

    /// <summary>
    /// Whether a game satisfies an optional set of genres and release years.
    /// An empty genre set and a null year bound mean "no opinion". Kept apart so
    /// the combination of genre + year + name is unit tested without a window.
    /// </summary>
    public static bool MatchesFacets(GameFacts facts, IReadOnlySet<string> genres, int? yearFrom, int? yearTo)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A game with null Genres fails any non-empty genre set. A game only needs one of its
        // genres in the set to pass.
        if (genres.Count > 0 && facts.Genres?.Any(genres.Contains) != true)
        {
            return false;
        }

        if (!yearFrom.HasValue && !yearTo.HasValue)
        {
            return true;
        }

        // Once either year bound is set, a game with no release year is left out. A single bound
        // leaves the other side open.
        return facts.ReleaseYear is { } year
               && (!yearFrom.HasValue || year >= yearFrom.Value)
               && (!yearTo.HasValue || year <= yearTo.Value);
    }

    /// <summary>
    /// Applies a collection to one snapshot. An owner-curated collection is an
    /// explicit game set; it is checked before the saved filter so the same
    /// record type can serve every client without guessing.
    /// </summary>
    public static IReadOnlyList<GameFacts> ApplyCollection(IEnumerable<GameFacts> all, CollectionDefinition collection, MyGamesSort sort)
    {
        ArgumentNullException.ThrowIfNull(collection);
        // A non-null GameIds, even an empty one, makes this a curated collection, so Filter and
        // Search are ignored. An empty list shows no games.
        if (collection.GameIds is { } ids)
        {
            var members = ids.ToHashSet();
            // The All filter still leaves out hidden games, so a hidden game that belongs to a
            // collection does not show in it.
            return Apply(all.Where(g => members.Contains(g.ContentId)), MyGamesFilter.All, sort, null);
        }

        // An unknown or undefined filter name, including a numeric string outside the enum, falls
        // back to All and never throws.
        var filter = Enum.TryParse<MyGamesFilter>(collection.Filter, out var parsed) && Enum.IsDefined(parsed) ? parsed : MyGamesFilter.All;
        return Apply(all, filter, sort, collection.Search);
    }

    /// <summary>Adds games to an owner-curated collection.</summary>
    public static CollectionDefinition WithGames(CollectionDefinition collection, IEnumerable<int> contentIds)
    {
        ArgumentNullException.ThrowIfNull(collection);
        // A collection driven by a filter, with null GameIds, is returned as it is, so adding
        // games never turns it into a curated one.
        return collection.GameIds is null
            ? collection
            : collection with { GameIds = collection.GameIds.Concat(contentIds).Distinct().ToList() };
    }

    /// <summary>Removes games from an owner-curated collection.</summary>
    public static CollectionDefinition WithoutGames(CollectionDefinition collection, IEnumerable<int> contentIds)
    {
        ArgumentNullException.ThrowIfNull(collection);
        var remove = contentIds.ToHashSet();
        return collection.GameIds is null
            ? collection
            : collection with { GameIds = collection.GameIds.Where(i => !remove.Contains(i)).ToList() };
    }

    public static string CleanCollectionName(string name)
    {
        // Runs of whitespace of any kind become one space, and leading and trailing space goes
        // away. Null becomes an empty string.
        var collapsed = string.Join(' ', (name ?? string.Empty).Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        // The result is cut to 40 characters and then trimmed again, so the cut never leaves a
        // trailing space. The result can be shorter than 40.
        return collapsed.Length <= 40 ? collapsed : collapsed[..40].TrimEnd();
    }

    /// <summary>Wording for the empty state, so an empty list is never blank.</summary>
    public static string EmptyMessage(MyGamesFilter filter, bool hasSearch, int totalGames)
    {
        // An empty library is checked before search and filter, so a first run always gets the
        // wording for a library with nothing in it.
        if (totalGames == 0)
        {
            return "هنوز بازی\u200Cای در لانچر ندارید. از «خانه» بازی دانلود کنید.";
        }

        if (hasSearch)
        {
            return "نتیجه\u200Cای برای این جستجو پیدا نشد.";
        }

        return filter switch
        {
            MyGamesFilter.Installed => "هنوز بازی\u200Cای نصب نشده است.",
            MyGamesFilter.DownloadedNotInstalled => "بازی دانلودشده\u200Cی نصب\u200Cنشده\u200Cای ندارید.",
            MyGamesFilter.Downloading => "الان چیزی در حال دانلود نیست.",
            MyGamesFilter.Favorites => "هنوز بازی\u200Cای را علاقه\u200Cمند نکرده\u200Cاید.",
            MyGamesFilter.NeedsUpdate => "همه\u200Cی بازی\u200Cها به\u200Cروز هستند.",
            MyGamesFilter.NeverPlayed => "همه\u200Cی بازی\u200Cهای روی این رایانه حداقل یک\u200Cبار اجرا شده\u200Cاند.",
            MyGamesFilter.MissingFile => "بازی\u200Cای با فایل گم\u200Cشده ندارید.",
            MyGamesFilter.External => "بازی خارجی\u200Cای اضافه نکرده\u200Cاید.",
            MyGamesFilter.Hidden => "بازی مخفی\u200Cای ندارید.",
            MyGamesFilter.InAccount => "کتابخانه\u200Cی حساب شما در سایت خالی است. از سایت بازی به کتابخانه اضافه کنید تا اینجا هم دیده شود.",
            _ => "بازی\u200Cای پیدا نشد."
        };
    }

    /// <summary>
    /// Loads settings from their stored text, ignoring anything unrecognised so
    /// one bad value can never block the screen.
    /// </summary>
    public static (MyGamesFilter Filter, MyGamesSort Sort, MyGamesViewMode View) Parse(MyGamesPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Each setting falls back on its own, so one bad value does not reset the other two.
        MyGamesFilter filter = Enum.TryParse(preferences.Filter, out MyGamesFilter f) && Enum.IsDefined(f) ? f : MyGamesFilter.All;
        MyGamesSort sort = Enum.TryParse(preferences.Sort, out MyGamesSort s) && Enum.IsDefined(s) ? s : MyGamesSort.RecentActivity;
        MyGamesViewMode view = Enum.TryParse(preferences.View, out MyGamesViewMode v) && Enum.IsDefined(v) ? v : MyGamesViewMode.Grid;
        return (filter, sort, view);
    }

    public static MyGamesPreferences ToPreferences(MyGamesFilter filter, MyGamesSort sort, MyGamesViewMode view) =>
        new(filter.ToString(), sort.ToString(), view.ToString());
}

/// <summary>
/// Storage access for "my games" state: hidden games and collections. The whole
/// set is one JSON document, and every operation reads it, changes it and writes
/// it inside a lock, because a write that read an old snapshot would silently
/// undo the one before it.
/// </summary>
internal sealed class MyGamesStateService : IMyGamesStateService, IDisposable
{
    private readonly IAppConfigRepository _config;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MyGamesStateService(IAppConfigRepository config) => _config = config;

    public void Dispose() => _gate.Dispose();

    public async Task<MyGamesState> GetAsync(CancellationToken cancellationToken = default)
    {
        var json = await _config.GetMyGamesStateJsonAsync(cancellationToken).ConfigureAwait(false);
        return MyGamesState.Parse(json);
    }

    public Task SetHiddenAsync(int contentId, bool hidden, CancellationToken cancellationToken = default) =>
        UpdateAsync(state =>
        {
            // Removing the id before adding it back keeps HiddenIds free of duplicates, even when
            // the same game is hidden twice.
            var ids = state.HiddenIds.Where(i => i != contentId).ToList();
            if (hidden)
            {
                ids.Add(contentId);
            }
            return state with { HiddenIds = ids };
        }, cancellationToken);

    public Task SaveCollectionAsync(CollectionDefinition collection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collection);
        return UpdateAsync(state =>
        {
            var collections = state.Collections.ToList();
            // A collection that already has this Id is replaced where it stands, so saving keeps
            // the order of the collections.
            var existing = collections.FindIndex(c => c.Id == collection.Id);
            if (existing >= 0)
            {
                collections[existing] = collection;
            }
            else
            {
                collections.Add(collection);
            }
            return state with { Collections = collections };
        }, cancellationToken);
    }

    public async Task<CollectionDefinition> CreateManualCollectionAsync(string name, IEnumerable<int>? initialIds = null, CancellationToken cancellationToken = default)
    {
        var cleanName = MyGamesLogic.CleanCollectionName(name);
        // New collections get a fresh GUID in "N" form, which has no dashes. A name that is empty
        // once cleaned gets the default name.
        var collection = new CollectionDefinition(
            Guid.NewGuid().ToString("N"),
            cleanName.Length > 0 ? cleanName : "کالکشن تازه",
            nameof(MyGamesFilter.All),
            null,
            (initialIds ?? Array.Empty<int>()).Distinct().ToList());
        await SaveCollectionAsync(collection, cancellationToken).ConfigureAwait(false);
        return collection;
    }

    public Task AddToCollectionAsync(string collectionId, IEnumerable<int> contentIds, CancellationToken cancellationToken = default)
    {
        // The ids are read once, outside the gate, so a lazy sequence is not enumerated again
        // inside the change.
        var ids = contentIds.ToList();
        return UpdateAsync(state => state with
        {
            Collections = state.Collections.Select(c => c.Id == collectionId ? MyGamesLogic.WithGames(c, ids) : c).ToList()
        }, cancellationToken);
    }

    public Task RemoveFromCollectionAsync(string collectionId, IEnumerable<int> contentIds, CancellationToken cancellationToken = default)
    {
        var ids = contentIds.ToList();
        return UpdateAsync(state => state with
        {
            Collections = state.Collections.Select(c => c.Id == collectionId ? MyGamesLogic.WithoutGames(c, ids) : c).ToList()
        }, cancellationToken);
    }

    public Task RenameCollectionAsync(string collectionId, string name, CancellationToken cancellationToken = default)
    {
        var clean = MyGamesLogic.CleanCollectionName(name);
        // A name that is empty once cleaned is ignored, leaving the old name in place rather than
        // blanking it.
        if (clean.Length == 0)
        {
            return Task.CompletedTask;
        }

        return UpdateAsync(state => state with
        {
            Collections = state.Collections.Select(c => c.Id == collectionId ? c with { Name = clean } : c).ToList()
        }, cancellationToken);
    }

    public Task DeleteCollectionAsync(string collectionId, CancellationToken cancellationToken = default) =>
        UpdateAsync(state => state with
        {
            Collections = state.Collections.Where(c => c.Id != collectionId).ToList(),
            ActiveCollectionId = state.ActiveCollectionId == collectionId ? null : state.ActiveCollectionId
        }, cancellationToken);

    public Task SetCardSizeAsync(string size, CancellationToken cancellationToken = default) =>
        UpdateAsync(state => state with { CardSize = Array.IndexOf(MyGamesState.CardSizes, size) >= 0 ? size : "Medium" }, cancellationToken);

    public Task SetActiveCollectionAsync(string? collectionId, CancellationToken cancellationToken = default) =>
        UpdateAsync(state => state with { ActiveCollectionId = collectionId }, cancellationToken);

    public Task SetCustomCoverAsync(int contentId, string? path, CancellationToken cancellationToken = default) =>
        UpdateAsync(state =>
        {
            var covers = state.CustomCovers.ToDictionary(kv => kv.Key, kv => kv.Value);
            // A null or blank path clears the custom cover for that game. Clearing a game that has
            // no cover does nothing.
            if (string.IsNullOrWhiteSpace(path))
            {
                covers.Remove(contentId);
            }
            else
            {
                covers[contentId] = path;
            }
            return state with { CustomCovers = covers };
        }, cancellationToken);

    public event EventHandler? CollectionsChanged;

    public Task ReplaceCollectionsAsync(IReadOnlyList<CollectionDefinition> collections, DateTime? updatedAtUtc, string? owner, CancellationToken cancellationToken = default) =>
        UpdateAsync(state => state with
        {
            Collections = collections,
            CollectionsUpdatedAtUtc = updatedAtUtc,
            CollectionsOwner = owner,
            // An update pulled from the site must not point at a collection this
            // computer no longer has.
            ActiveCollectionId = collections.Any(c => c.Id == state.ActiveCollectionId) ? state.ActiveCollectionId : null
        }, cancellationToken, ownChange: false);

    public Task MarkCollectionsSyncedAsync(DateTime? updatedAtUtc, string? owner, CancellationToken cancellationToken = default) =>
        UpdateAsync(state => state with { CollectionsUpdatedAtUtc = updatedAtUtc, CollectionsOwner = owner }, cancellationToken, ownChange: false);

    private async Task UpdateAsync(Func<MyGamesState, MyGamesState> change, CancellationToken cancellationToken, bool ownChange = true)
    {
        bool collectionsChanged = false;
        // One gate covers the read, the change and the write. Without it, two saves could both
        // read the same snapshot, and the later write would drop the earlier change.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await GetAsync(cancellationToken).ConfigureAwait(false);
            var updated = change(current);
            // Only a change to the collections themselves advances the marker.
            // Bumping it on every unrelated save, and especially on a pull from
            // the site, manufactured a fresh local time that was then wrongly
            // taken for evidence of a newer local edit.
            if (ownChange && !SameCollections(current.Collections, updated.Collections))
            {
                updated = updated with { CollectionsUpdatedAtUtc = DateTime.UtcNow };
                collectionsChanged = true;
            }
            await _config.SetMyGamesStateJsonAsync(updated.ToJson(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // The event is raised only after the gate is released. A handler that calls back into this
        // service then waits on nothing and cannot deadlock.
        if (collectionsChanged)
        {
            CollectionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Comparison is by position. Reordering the same collections counts as a change and moves the
    /// marker forward. A null GameIds compares equal to an empty one.
    /// </summary>
    private static bool SameCollections(IReadOnlyList<CollectionDefinition> a, IReadOnlyList<CollectionDefinition> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Id == p.Second.Id && p.First.Name == p.Second.Name
                                                && p.First.Filter == p.Second.Filter && p.First.Search == p.Second.Search
                                                && (p.First.GameIds ?? Array.Empty<int>()).SequenceEqual(p.Second.GameIds ?? Array.Empty<int>())
                                                && p.First.IsManual == p.Second.IsManual);
}
