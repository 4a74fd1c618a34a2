using System.Windows.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>A shelf cover: the bare art plus the game (for its title) and the
/// hover info card.</summary>
public sealed class DashboardGameCardViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public DashboardGameCardViewModel(
        DashboardGame game,
        string subtitle,
        ICommand primary,
        ICommand? translated = null,
        ICommand? details = null,
        Func<int, Task<IReadOnlyList<string>>>? loadGenres = null)
    {
        Info = new GameHoverInfo(game, loadGenres);
        Game = game;
        Subtitle = subtitle;
        PrimaryCommand = primary;
        DetailsCommand = details;
        // The translated action is dropped unless the game is installed and has a translation
        // profile, which also makes HasTranslatedAction false.
        TranslatedCommand = game.HasTranslationProfile && game.IsInstalled
            ? translated
            : null;
    }

    public DashboardGame Game { get; }

    /// <summary>The hover info card's view model.</summary>
    public GameHoverInfo Info { get; }

    public int ContentId => Game.ContentId;

    public string Title => Game.Title;

    public string CoverUrl => Game.CoverUrl;

    /// <summary>Shown under the title.</summary>
    public string Subtitle { get; }

    public bool IsRunning => Game.IsRunning;

    /// <summary>
    /// False when no primary command was given, even for an installed game.
    /// </summary>
    public bool CanPlay =>
        Game.IsInstalled && !Game.IsRunning && PrimaryCommand is not null;

    /// <summary>Open the game details panel (null = no such action).</summary>
    public ICommand? DetailsCommand { get; }

    /// <summary>
    /// The tile's main action: the details command when there is one, else
    /// the primary command for a game that is not installed.
    /// </summary>
    public ICommand? OpenCommand => DetailsCommand ?? (Game.IsInstalled ? null : PrimaryCommand);

    /// <summary>
    /// Run / open-translated belong to an installed game.
    /// </summary>
    public bool HasRunButtons => Game.IsInstalled;

    /// <summary>True when there is a main action to show.</summary>
    public bool HasMoreButton => OpenCommand is not null;

    public bool HasDetails => DetailsCommand is not null;

    /// <summary>The game's primary action.</summary>
    public ICommand? PrimaryCommand { get; }

    /// <summary>Open the translated game (null unless it is installed and has
    /// a translation profile).</summary>
    public ICommand? TranslatedCommand { get; }

    /// <summary>
    /// Hidden while the game runs, even when the command exists.
    /// </summary>
    public bool HasTranslatedAction => TranslatedCommand is not null && !Game.IsRunning;

    /// <summary>
    /// Under one minute of play shows nothing: 45 seconds gives an empty string, 90 seconds gives a
    /// duration.
    /// </summary>
    public string TotalText =>
        Game.TotalPlayed.TotalMinutes < 1
            ? string.Empty
            : PersianFormat.Duration(Game.TotalPlayed);
}

/// <summary>One fixed-height shelf row (plain cover tiles), supplied by the ViewModel.</summary>
public sealed class GameRowViewModel
{
    public GameRowViewModel(IEnumerable<DashboardGameCardViewModel> items)
    {
        // The items are copied, so later changes to the source sequence do not reach this row.
        Items = new System.Collections.ObjectModel.ObservableCollection<DashboardGameCardViewModel>(items);
    }

    public System.Collections.ObjectModel.ObservableCollection<DashboardGameCardViewModel> Items { get; }
}

/// <summary>
/// A prominent, full-width banner that highlights the game the user last played
/// ("continue playing").
/// </summary>
public sealed class ContinuePlayingViewModel
{
    public ContinuePlayingViewModel(
        DashboardGameCardViewModel card,
        string lastPlayedText,
        string totalText)
    {
        Card = card;
        // Both texts arrive already formatted; the banner does not recompute them.
        LastPlayedText = lastPlayedText;
        TotalText = totalText;
    }

    /// <summary>The shared game card.</summary>
    public DashboardGameCardViewModel Card { get; }

    public string LastPlayedText { get; }

    public string TotalText { get; }
}

/// <summary>One summary card: title, value, caption and icon.</summary>
public sealed record StatCardViewModel(string Title, string Value, string Caption, SymbolRegular Icon);
