/*
 * Holds one row's game cards in an observable collection, filled once by the constructor from the
 * given sequence.
 */
using System.Collections.ObjectModel;

namespace GalteNo.UI.ViewModels;

/// <summary>One horizontally scrolling row of game cards.</summary>
public sealed class GameRowViewModel
{
    public GameRowViewModel(IEnumerable<DashboardGameCardViewModel> items)
    {
        Items = new ObservableCollection<DashboardGameCardViewModel>(items);
    }

    public ObservableCollection<DashboardGameCardViewModel> Items { get; }
}
