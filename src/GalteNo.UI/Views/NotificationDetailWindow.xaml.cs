/*
 * Fills the window from one notification and turns its buttons into result flags. Delete, action
 * and go each set their own flag and then call Finish(true). Close calls Finish(false) and leaves
 * all three flags false.
 */
using System.Windows;
using GalteNo.Domain.Notifications;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// One notification in full. The caller acts on the flags once the window closes: delete, run the
/// notification's action, or go to its target.
/// </summary>
public partial class NotificationDetailWindow : ModalWindow
{
    public NotificationDetailWindow(AppNotification notification)
    {
        InitializeComponent();
        DataContext = new NotificationItemViewModel(notification);
        HeaderTitle = notification.Title;
        HeaderSubtitle = notification.ContentTitle ?? string.Empty;
        DetailsText.Text = notification.Details;
        var target = NotificationVisuals.TargetText(notification.Target);
        GoButton.Content = target;
        // An empty target text collapses the button, so a notification without a target offers no
        // way to go to one.
        GoButton.Visibility = target.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool DeleteRequested { get; private set; }

    public bool RunActionRequested { get; private set; }

    public bool GoToTarget { get; private set; }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        DeleteRequested = true;
        Finish(true);
    }

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        RunActionRequested = true;
        Finish(true);
    }

    private void OnGoClick(object sender, RoutedEventArgs e)
    {
        GoToTarget = true;
        Finish(true);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Finish(false);
}
