using System.Windows;
using System.Windows.Media.Animation;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// The bell's notification list: a borderless panel laid along the main window's edge.
/// </summary>
public partial class NotificationPanelWindow : Window
{
    private bool _closing;

    public NotificationPanelWindow(NotificationPanelViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Shows the panel along the left edge of <paramref name="main"/>, under its title bar.</summary>
    public void OpenFrom(Window main)
    {
        var bounds = WindowBounds.Of(main) ?? new Rect(main.Left, main.Top, main.ActualWidth, main.ActualHeight);
        Left = bounds.Left + 12;
        Top = bounds.Top + 48;
        Height = Math.Max(200, bounds.Height - 60);
        Opacity = 0;
        Show();
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
    }

    /// <summary>Fades the panel out, then closes it.</summary>
    public void CloseAnimated()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
