using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// What the library shows when the pointer rests on a tile — Persian title, English
/// title, year, genres, and since-when / last-played as plain text.
///
/// Genres arrive late: pausing the cursor over a game is what fetches them. The tile
/// does not wait for them — it shows what it has at that moment and fills in the rest
/// when it comes. They are requested only once per tile.
/// </summary>
public sealed partial class GameHoverInfo : ObservableObject
{
    /// <summary>
    /// How many genre tags a tile can show.
    /// </summary>
    public const int MaxGenres = 3;

    private readonly DashboardGame _game;
    private readonly Func<int, Task<IReadOnlyList<string>>>? _loadGenres;
    private bool _genresRequested;

    public ObservableCollection<string> Genres { get; } = [];

    [ObservableProperty]
    private bool _hasGenres;

    public GameHoverInfo(DashboardGame game, Func<int, Task<IReadOnlyList<string>>>? loadGenres = null)
    {
        _game = game;
        _loadGenres = loadGenres;

        EnglishTitle = !string.IsNullOrWhiteSpace(game.OriginalTitle) ? game.OriginalTitle : game.Title;
        PersianTitle = GameHoverText.PersianTitle(game);
        // A missing or zero year leaves YearText empty, which hides the year through HasYear.
        YearText = game.ReleaseYear is > 0 and var year
            ? Common.Formatting.PersianFormat.Digits(year.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : string.Empty;
        // The install line is worked out against the clock once, at construction, and does not
        // refresh while the tile stays alive.
        InstallText = GameHoverText.InstallLine(game, DateTime.Now);
        PlayText = GameHoverText.PlayLine(game);
    }

    public string EnglishTitle { get; }

    public string PersianTitle { get; }

    public bool HasPersianTitle => PersianTitle.Length > 0;

    public string YearText { get; }

    public bool HasYear => YearText.Length > 0;

    public string InstallText { get; }

    public bool HasInstallText => InstallText.Length > 0;

    public string PlayText { get; }

    public bool HasPlayText => PlayText.Length > 0;

    /// <summary>
    /// Fetches the genres if the tile does not have them already. Called from the
    /// hover, so the network cost is paid by someone who is actively looking.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_genresRequested || _loadGenres is null)
            return;

        // Set before the await, so a second hover arriving while the first fetch is still running
        // returns early instead of fetching twice. A failed fetch is never retried, because the
        // flag stays set.
        _genresRequested = true;

        // ConfigureAwait(true) keeps the continuation on the UI thread, which Genres and HasGenres
        // need because the view is bound to them.
        var genres = await _loadGenres(_game.ContentId).ConfigureAwait(true);
        // Filtered first, then capped: with five genres of which two are not real, the tile shows
        // the first three real ones.
        foreach (var genre in genres.Where(GameHoverText.IsRealGenre).Take(MaxGenres))
            Genres.Add(genre);

        // Raised once after the loop, so an empty or fully filtered result leaves the genre row
        // hidden.
        HasGenres = Genres.Count > 0;
    }
}
