/*
 * Holds what a tray menu binds to: a copied list of recent games, each with its own command, plus
 * caller-supplied open and exit commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace GalteNo.UI.ViewModels;

public sealed record TrayRecentGame(
    string Title,
    string? CoverUrl,
    string TimeText,
    ICommand Command);

public sealed class TrayMenuViewModel
{
    public TrayMenuViewModel(
        IEnumerable<TrayRecentGame> recent,
        ICommand open,
        ICommand exit)
    {
        Recent = new ObservableCollection<TrayRecentGame>(recent);
        OpenCommand = open;
        ExitCommand = exit;
    }

    public ObservableCollection<TrayRecentGame> Recent { get; }
    /// <summary>
    /// HasRecent and HasNoRecent are always opposites, read from the current count.
    /// </summary>
    public bool HasRecent => Recent.Count > 0;
    public bool HasNoRecent => Recent.Count == 0;

    public ICommand OpenCommand { get; }
    public ICommand ExitCommand { get; }
}
