using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>
/// The library page. A press on a game card plus a drag hands the game ids
/// the view model picks for that card to a collection chip or collection
/// header, which files them into that collection. A press that never becomes
/// a drag costs nothing. Also handles focus and keys of the page's text boxes.
/// </summary>
public partial class MyGamesView : UserControl
{
    private const string DragFormat = "lorvedex/library-games";

    private Point _dragStart;
    private MyGameCardViewModel? _dragCard;

    public MyGamesView()
    {
        InitializeComponent();

        // Registered with handledEventsToo so presses and moves inside cards still arrive when a
        // child control has handled them.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDragPress), true);
        AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnDragMove), true);
        // Releasing the button ends any pending drag, so a later move without a press never starts
        // one.
        AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => _dragCard = null), true);
        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            if (DataContext is MyGamesViewModel view) { view.SetPageActive(false); }
        };
    }

    /// <summary>
    /// Focuses a text box when it becomes visible (<c>e.NewValue = true</c>),
    /// so the user can type right away.
    /// </summary>
    private void OnSearchBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is Control box)
        {
            // Focus is posted at Input priority because the box may not accept focus in the same
            // pass that makes it visible.
            Dispatcher.BeginInvoke(() => box.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Escape closes the search box.
    /// </summary>
    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is MyGamesViewModel viewModel)
        {
            viewModel.CloseSearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape cancels the new collection, Enter confirms it.
    /// </summary>
    private void OnCollectionNameKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MyGamesViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            viewModel.CancelNewCollectionCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            viewModel.ConfirmNewCollectionCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnDragPress(object sender, MouseButtonEventArgs e)
    {
        _dragCard = null;
        // Walks up from the pressed element until it reaches a card or a control that owns the
        // press; no card means no drag.
        for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null; node = ParentOf(node))
        {
            // A press on a button, text box or scrollbar inside a card
            // belongs to that control, not to a card drag.
            if (node is ButtonBase or TextBoxBase or ScrollBar) { return; }
            if (node is FrameworkElement element && element.DataContext is MyGameCardViewModel card)
            {
                _dragCard = card;
                // The start point is kept in this view's coordinates so the move check compares
                // like with like.
                _dragStart = e.GetPosition(this);
                return;
            }
        }
    }

    // Custom popup placement: opens the popup right under its target,
    // aligned to the target's start edge.
    private CustomPopupPlacement[] PlaceUnderButtonStart(
        Size popupSize, Size targetSize, Point offset) =>
        [new(new Point(0, targetSize.Height), PopupPrimaryAxis.Horizontal)];

    /// <summary>
    /// Parent of a node: the visual parent for 2-D and 3-D visuals, otherwise
    /// the content parent of a content element, falling back to the logical parent.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node)
    {
        // Visuals use the visual tree; content elements such as text runs have no visual parent,
        // so their content or logical parent is used.
        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(node);
        }

        return node is ContentElement content
            ? ContentOperations.GetParent(content) ?? LogicalTreeHelper.GetParent(content)
            : LogicalTreeHelper.GetParent(node);
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        var card = _dragCard;
        if (card is null || e.LeftButton != MouseButtonState.Pressed
            || DataContext is not MyGamesViewModel viewModel)
        {
            return;
        }

        var position = e.GetPosition(this);
        // A drag starts only after the pointer passes the system drag distance on either axis, so
        // plain clicks stay clicks.
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Cleared before DoDragDrop, which blocks until the drop ends, so the same press cannot
        // start a second drag.
        _dragCard = null;
        // The ids come from the view model and travel as an int array under a private format that
        // only these drop handlers read.
        var data = new DataObject(DragFormat, viewModel.DragIdsOf(card).ToArray());
        DragDrop.DoDragDrop((DependencyObject)e.OriginalSource, data, DragDropEffects.Copy);
    }

    /// <summary>
    /// The collection id of a drop target: a <see cref="CollectionChipViewModel"/>
    /// or a <see cref="CollectionCardViewModel"/>.
    /// </summary>
    private static string? CollectionIdOf(object? sender) => (sender as FrameworkElement)?.DataContext switch
    {
        CollectionChipViewModel chip => chip.Id,
        CollectionCardViewModel card => card.Id,
        _ => null,
    };

    private void OnCollectionDragOver(object sender, DragEventArgs e)
    {
        // Accept only library games, and only where the view model takes
        // the drop on this collection.
        var accepted = e.Data.GetDataPresent(DragFormat)
            && CollectionIdOf(sender) is { } id
            && DataContext is MyGamesViewModel viewModel
            && viewModel.AcceptsDrop(id);
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        // Handled so that no outer element resets the effect chosen here.
        e.Handled = true;
        SetDropHighlight(sender, accepted);
    }

    private void OnCollectionDragLeave(object sender, DragEventArgs e) => SetDropHighlight(sender, false);

    private async void OnCollectionDrop(object sender, DragEventArgs e)
    {
        SetDropHighlight(sender, false);
        // Drops of any other format, or on a target with no collection id, are ignored but still
        // marked handled.
        if (e.Data.GetData(DragFormat) is int[] ids
            && CollectionIdOf(sender) is { } collectionId
            && DataContext is MyGamesViewModel viewModel)
        {
            await viewModel.DropOnCollectionAsync(collectionId, ids);
        }

        e.Handled = true;
    }

    private void SetDropHighlight(object? sender, bool on)
    {
        // Borders switch between the accent and subtle brushes and change thickness; other
        // controls only gain or lose the accent brush.
        if (sender is Border border)
        {
            border.BorderBrush = on ? (Brush)FindResource("AccentBlueBrush") : (Brush)FindResource("BorderSubtleBrush");
            border.BorderThickness = new Thickness(on ? 2 : 1);
        }
        else if (sender is Control control)
        {
            control.BorderBrush = on ? (Brush)FindResource("AccentBlueBrush") : null;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MyGamesViewModel viewModel)
        {
            // The page is marked active before initialising; Unloaded marks it inactive again.
            viewModel.SetPageActive(true);
            await viewModel.InitializeAsync();
        }
    }
}
