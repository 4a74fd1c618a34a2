using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>
/// A game's detail page: sizes the gallery items to the gallery's width and
/// slides in a sticky bar once the stat tiles scroll out of view.
/// </summary>
public partial class MyGameDetailView : UserControl
{
    private bool _stickyShown;

    public MyGameDetailView()
    {
        InitializeComponent();
        // Polling stops when the page leaves the tree so the view model does not keep working for
        // a hidden page.
        Unloaded += (_, _) => (DataContext as MyGameDetailViewModel)?.StopPolling();
    }

    /// <summary>
    /// Custom popup placement: opens the popup right under its target, aligned
    /// to the target's start edge.
    /// </summary>
    private CustomPopupPlacement[] PlaceUnderButtonStart(
        Size popupSize, Size targetSize, Point offset) =>
        [new(new Point(0, targetSize.Height), PopupPrimaryAxis.Horizontal)];

    private void OnGallerySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Widths of 300 or less are ignored, leaving the last item width in place.
        if (DataContext is MyGameDetailViewModel view && e.NewSize.Width > 300)
        {
            // Three items per row after 20 and 28 pixels of spacing, never narrower than 240.
            // Example: width 948 gives (948 - 48) / 3 = 300.
            view.GalleryItemWidth = Math.Max(240, (e.NewSize.Width - 20 - 28) / 3);
        }
    }

    private void OnPageScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!StatTiles.IsLoaded || !PageScroll.IsLoaded)
        {
            return; // mid-unload
        }

        // The tiles' top edge relative to the scroll viewer; a negative Y means they have scrolled
        // above the visible area.
        var statPosition = StatTiles.TransformToAncestor(PageScroll).Transform(new Point(0, 0));
        SetStickyBar(statPosition.Y < 0);
    }
    private void SetStickyBar(bool show)
    {
        // Only a change of state starts new animations, so continuous scrolling does not restart
        // them.
        if (show == _stickyShown)
        {
            return;
        }

        _stickyShown = show;
        var slide = (TranslateTransform)StickyBar.RenderTransform;
        var duration = TimeSpan.FromMilliseconds(show ? 260 : 200);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = easing };
        var rise = new DoubleAnimation(show ? 0 : -14, duration) { EasingFunction = easing };
        if (show)
        {
            StickyBar.Visibility = Visibility.Visible;
        }
        else
        {
            // Collapsed only after the fade ends, and only if no show came in meanwhile, so a
            // quick scroll back does not hide a bar that is showing.
            fade.Completed += (_, _) =>
            {
                if (!_stickyShown)
                {
                    StickyBar.Visibility = Visibility.Collapsed;
                }
            };
        }
        // BeginAnimation replaces any running animation on the same property, so a reversed
        // direction starts from the current value.
        StickyBar.BeginAnimation(OpacityProperty, fade);
        slide.BeginAnimation(TranslateTransform.YProperty, rise);
    }
}
