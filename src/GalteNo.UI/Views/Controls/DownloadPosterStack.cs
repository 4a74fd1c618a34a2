using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GalteNo.UI.Behaviors;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views.Controls;

/// <summary>
/// Library card stack: the live downloads presented as overlapping poster cards,
/// the newest in front with the rest fanned out behind it.
///
/// The pile rotates itself on a timer — the front card steps to the back stagger
/// position and the next one comes forward — so several downloads cycle through the
/// one spot. Click the front card to open its detail page.
/// </summary>
public sealed class DownloadPosterStack : Grid
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DownloadPosterStack),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public static readonly DependencyProperty OpenCommandProperty =
        DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand), typeof(DownloadPosterStack));

    /// <summary>
    /// A maximum of five cards are tracked: the stack only ever holds (and rotates) the first five.
    /// </summary>
    private const int MaxPosters = 5;

    /// <summary>How long each card stays at the front before the pile turns.</summary>
    private static readonly TimeSpan Turn = TimeSpan.FromSeconds(3);

    /// <summary>Length of the rotation glide.</summary>
    private static readonly TimeSpan Glide = TimeSpan.FromMilliseconds(650);

    private readonly Canvas _canvas;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cards keep insertion order. Which card is at the front comes only from _front.
    /// </summary>
    private readonly List<Poster> _posters = [];

    /// <summary>Index into <see cref="_posters"/> of the card standing at the front slot.</summary>
    private int _front;

    public DownloadPosterStack()
    {
        _canvas = new Canvas { ClipToBounds = false };
        _timer = new DispatcherTimer { Interval = Turn };

        // Slot 0 sits flush right; every later slot steps left by a twentieth of the width.
        // Hardcoded left-to-right: the RTL app would otherwise mirror the fan.
        FlowDirection = FlowDirection.LeftToRight;

        Children.Add(_canvas);
        ClipToBounds = false;

        // A resize snaps the cards into place without motion.
        SizeChanged += (_, _) => Layout(animate: false);
        // The pile rotates only while the control is loaded.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
        _timer.Tick += (_, _) => Rotate();
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? OpenCommand
    {
        get => (ICommand?)GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (DownloadPosterStack)d;
        if (e.OldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= self.OnCollectionChanged;
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += self.OnCollectionChanged;
        }

        self.Rebuild();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>
    /// Reconciles the cards with the source: keeps cards that are still there, drops the
    /// finished ones and builds new ones for new downloads. The front position survives,
    /// so a refresh never visibly restacks the pile.
    /// </summary>
    private void Rebuild()
    {
        // Only the first five DownloadGroupCardViewModel items count. Any other item type in the
        // source is ignored.
        var items = (ItemsSource ?? Array.Empty<object>())
            .OfType<DownloadGroupCardViewModel>()
            .Take(MaxPosters)
            .ToList();

        // Cards are matched by ContentId. A card whose id has left the source is also removed from
        // the canvas.
        _posters.RemoveAll(p =>
        {
            if (items.Any(i => i.ContentId == p.ContentId))
            {
                return false;
            }

            _canvas.Children.Remove(p.Element);
            return true;
        });

        // New cards are appended to the end, so they enter behind the current front in slot order.
        foreach (var item in items.Where(i => _posters.All(p => p.ContentId != i.ContentId)))
        {
            _posters.Add(CreatePoster(item));
        }

        // This keeps _front in range after removals. For example, a _front of 4 with 3 cards left
        // becomes 1.
        _front = _posters.Count == 0 ? 0 : _front % _posters.Count;
        Layout(animate: false);
    }

    private Poster CreatePoster(DownloadGroupCardViewModel item)
    {
        var image = new Image { Stretch = Stretch.UniformToFill };
        CachedImage.SetSource(image, item.CoverImageUrl);

        // Caption, readable over the poster's bottom edge.
        var caption = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 10, 9),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            FlowDirection = FlowDirection.RightToLeft,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.SetBinding(TextBlock.TextProperty,
            new Binding(nameof(DownloadGroupCardViewModel.PosterCaption)) { Source = item });

        // Bottom progress line.
        var progressBar = new ProgressBar
        {
            Height = 3,
            VerticalAlignment = VerticalAlignment.Bottom,
            Minimum = 0,
            Maximum = 100,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (Brush)Application.Current.Resources["AccentBlueLightBrush"]
        };
        progressBar.SetBinding(RangeBase.ValueProperty,
            new Binding(nameof(DownloadGroupCardViewModel.ProgressPercent)) { Source = item, Mode = BindingMode.OneWay });

        // Scrim under the caption, so the caption keeps its contrast.
        var scrim = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 54,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                Colors.Transparent, Color.FromArgb(200, 0, 0, 0), 90)
        };

        var grid = new Grid { Children = { image, scrim, caption, progressBar } };

        var element = new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = (Brush)Application.Current.Resources["EpicHoverBrush"],
            Child = grid,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 3,
                Opacity = 0.45,
                Direction = 200
            },
            Cursor = Cursors.Hand,
            ToolTip = item.ContentTitle
        };

        var move = new TranslateTransform();
        var scale = new ScaleTransform(1, 1);
        element.RenderTransform = new TransformGroup { Children = { scale, move } };

        var poster = new Poster(item.ContentId, element, move, scale);
        element.MouseLeftButtonUp += (_, _) =>
        {
            // Only the card in slot 0 opens. The count check keeps SlotToIndex from dividing by
            // zero.
            if (_posters.Count > 0 && _posters[SlotToIndex(0)] == poster)
            {
                OpenCommand?.Execute(poster.ContentId);
            }
        };

        _canvas.Children.Add(element);
        return poster;
    }

    /// <summary>The poster occupying fan slot <paramref name="slot"/> (0 = front).</summary>
    private int SlotToIndex(int slot) => (_front + slot) % _posters.Count;

    /// <summary>Turns the pile one notch: the front card goes to the back, the next one up.</summary>
    private void Rotate()
    {
        // A single card has nothing to rotate to, and a hidden pile does not turn.
        if (_posters.Count < 2 || !IsVisible)
        {
            return;
        }

        _front = (_front + 1) % _posters.Count;
        Layout(animate: true);
    }

    private void Layout(bool animate)
    {
        var count = _posters.Count;
        // Layout is skipped while the control is too small. SizeChanged runs it again later.
        if (count == 0 || ActualWidth < 40 || ActualHeight < 40)
        {
            return;
        }

        // Poster aspect: height is 1.5 times the width.
        const double aspect = 1.5;
        // For example, a width of 300 gives a fan step of 15.
        var fanStep = ActualWidth * 0.05;

        // Width so the whole set fits horizontally; height follows the aspect, and if that
        // overflows the control the width is derived back from the height instead.
        var width = ActualWidth - (count - 1) * fanStep;
        // Take a 300×400 control with 3 cards. The fan step is 15 and the width is 270. The height
        // is min(400, 405) = 400, so the width becomes 266.67 and the top is 0.
        var height = Math.Min(ActualHeight, width * aspect);
        width = height / aspect;
        var top = (ActualHeight - height) / 2;

        var duration = animate ? Glide : TimeSpan.Zero;
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

        for (var i = 0; i < count; i++)
        {
            var poster = _posters[SlotToIndex(i)];
            var element = poster.Element;
            // The front card is the one that got the highest z-index, equal to count, in the
            // previous layout.
            var wasAtFront = Canvas.GetZIndex(element) == count;

            element.Width = width;
            element.Height = height;
            Canvas.SetTop(element, top);
            // Every card is anchored flush right. Only the translate offset fans it left.
            Canvas.SetLeft(element, ActualWidth - width);

            var offsetX = -i * fanStep;
            // Each slot shrinks and fades a step. Slot 4 ends at a scale of 0.82 and an opacity of
            // 0.32.
            var scale = 1 - (0.045 * i);
            var opacity = 1 - (0.17 * i);

            if (!animate)
            {
                // Initial layout: snap into place with no motion.
                poster.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                poster.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                poster.Move.BeginAnimation(TranslateTransform.XProperty, null);
                element.BeginAnimation(UIElement.OpacityProperty, null);
                poster.Scale.ScaleX = poster.Scale.ScaleY = scale;
                poster.Move.X = offsetX;
                element.Opacity = opacity;
                Canvas.SetZIndex(element, count - i);
                continue;
            }

            // A new animation replaces any glide still running from the previous turn.
            poster.Scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(scale, duration) { EasingFunction = ease });
            poster.Scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(scale, duration) { EasingFunction = ease });
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(opacity, duration) { EasingFunction = ease });
            poster.Move.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(offsetX, duration) { EasingFunction = ease });

            if (wasAtFront && i == count - 1)
            {
                // The card that stood at the front moves to the back stagger: hold it on
                // top while it glides, then let the back rank settle it underneath.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    // Halfway through the glide, the card drops to z-index 1, the value the back
                    // slot would get from count - i.
                    await Task.Delay(duration / 2);
                    Canvas.SetZIndex(element, 1);
                });
            }
            else
            {
                Canvas.SetZIndex(element, count - i);
            }
        }
    }

    /// <summary>One stacked card: its element plus the transforms the rotation animates.</summary>
    private sealed record Poster(int ContentId, Border Element, TranslateTransform Move, ScaleTransform Scale);
}
