using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One game as the dashboard and the library both render it: cover, title, playtime, and the
/// state-driven button.
/// </summary>
public sealed class DashboardGameCardViewModel : ObservableObject
{
    public DashboardGameCardViewModel(
        DashboardGame game,
        string subtitle,
        ICommand? primary,
        ICommand? translated = null,
        ICommand? details = null,
        Func<int, Task<IReadOnlyList<string>>>? loadGenres = null)
    {
        Game = game;
        Info = new GameHoverInfo(game, loadGenres);
        Subtitle = subtitle;
        PrimaryCommand = primary;
        DetailsCommand = details;
        // The settings-and-translation command is dropped here unless the game has a translation
        // profile and is installed, so every check on TranslatedCommand also covers those two
        // conditions.
        TranslatedCommand = game.HasTranslationProfile && game.IsInstalled ? translated : null;
    }

    public DashboardGame Game { get; }

    /// <summary>The full-description tooltip content for the whole card.</summary>
    public GameHoverInfo Info { get; }

    public int ContentId => Game.ContentId;
    public string Title => Game.Title;
    public string? CoverUrl => Game.CoverUrl;
    public string? Subtitle { get; }
    public bool IsRunning => Game.IsRunning;

    /// <summary>The play button is meaningless for a game that is not on disk.</summary>
    public bool CanPlay => Game.IsInstalled && !Game.IsRunning && PrimaryCommand is not null;

    /// <summary>Opens the game's catalog page, when the caller wires one.</summary>
    public ICommand? DetailsCommand { get; }

    /// <summary>Opens the game: <see cref="DetailsCommand"/> when a caller wires one; otherwise
    /// <see cref="PrimaryCommand"/> for a game that is not installed, and nothing for an
    /// installed one.</summary>
    public ICommand? OpenCommand =>
        DetailsCommand is not null ? DetailsCommand
        : !Game.IsInstalled ? PrimaryCommand
        : null;

    /// <summary>"تنظیمات و ترجمه" sits only beside a game that is installed to run.</summary>
    public bool HasRunButtons => Game.IsInstalled;

    /// <summary>The dots button exists whenever the card is clickable at all.</summary>
    public bool HasMoreButton => OpenCommand is not null;

    public bool HasDetails => DetailsCommand is not null;

    public ICommand? PrimaryCommand { get; }

    /// <summary>Open this game's Persian profile settings.</summary>
    public ICommand? TranslatedCommand { get; }

    /// <summary>Settings-and-translation only applies to an installed, non-running game.</summary>
    public bool HasTranslatedAction => TranslatedCommand is not null && !Game.IsRunning;

    /// <summary>
    /// Play time under one minute shows as empty text instead of a zero duration.
    /// </summary>
    public string TotalText =>
        Game.TotalPlayed.TotalMinutes < 1 ? string.Empty : PersianFormat.Duration(Game.TotalPlayed);
}
