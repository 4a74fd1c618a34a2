using System;
using System.Windows;
using System.Windows.Controls;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

public partial class DashboardListView : UserControl
{
    /// <summary>How close to the bottom a scroll has to land before we fetch the next page.</summary>
    private const double LoadAhead = 900;

    /// <summary>The list's padding, subtracted before deciding how many cards fit a row.</summary>
    private const double PageMargin = 64;

    public DashboardListView()
    {
        InitializeComponent();
        Loaded += (_, _) => FitCards();
    }

    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e) => FitCards();

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The first card container exists only after items arrive, which grows the extent, so
        // fitting is retried then.
        if (e.ExtentHeightChange != 0)
        {
            FitCards();
        }

        // Once the view model reports no more pages, scrolling stops asking for more.
        if (DataContext is not DashboardListViewModel list || !list.HasMore)
        {
            return;
        }

        // When the player is nearly at the end and a page is waiting, ask for it now.
        if (Scroller.ExtentHeight - (Scroller.VerticalOffset + Scroller.ViewportHeight) < LoadAhead)
        {
            list.LoadMore();
        }
    }

    /// <summary>
    /// Makes the host as wide as a whole number of cards.
    /// </summary>
    /// <remarks>
    /// The width comes from a container that has actually been generated, so a change in the
    /// extent redoes the arithmetic rather than leaving a stale column count.
    /// </remarks>
    private void FitCards()
    {
        var sample = Cards.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
        if (sample is null || sample.ActualWidth <= 0)
        {
            return;
        }

        var card = sample.ActualWidth;
        var available = Math.Max(card, Scroller.ViewportWidth - PageMargin);
        // At least one card per row. Example: card 200, viewport 1000 gives 936 available, 4
        // cards, width 800.
        var width = Math.Max(1, (int)Math.Floor(available / card)) * card;
        // Abs of NaN is never greater than 0.5, so the unset (NaN) width needs its own check. The
        // 0.5 tolerance avoids re-setting the width for rounding noise.
        if (Math.Abs(Cards.Width - width) > 0.5 || double.IsNaN(Cards.Width))
        {
            Cards.Width = width;
        }
    }
}
