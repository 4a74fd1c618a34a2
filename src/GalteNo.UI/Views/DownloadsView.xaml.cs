/*
 * Code-behind for the downloads page, which animates the automation card from a flag bound to the
 * view model. It keeps the page's scroll offset across list refreshes and passes chart canvas
 * widths to the view model. On load it subscribes to the view model's refresh events and then
 * initializes it. On unload it unsubscribes and stops polling. The offset saved in
 * OnListRefreshing is the one restored in OnListRefreshed, so the first must run before the
 * second.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>صفحه «دانلود‌های من».</summary>
public partial class DownloadsView : UserControl
{
    #region Fields

    /// <summary>موقعیت قبل از نوسازی فهرست، برای حفظ انداختن صفحه.</summary>
    private double _savedOffset;

    /// <summary>مدل نمای اشتراک‌شده برای رفع اشتراک در Unload.</summary>
    private DownloadsViewModel? _subscribed;

    #endregion

    #region Constructors

    /// <summary>سازنده پیش‌فرض.</summary>
    public DownloadsView()
    {
        InitializeComponent();
        // Binding to the DataContext's IsAutomationOpen means each change on the view model
        // reaches OnIsAutomationOpenChanged and starts the animation.
        SetBinding(IsAutomationOpenProperty, new System.Windows.Data.Binding("IsAutomationOpen"));
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    #endregion

    #region Properties

    /// <summary>باز یا بسته بودن کارت کنترل خودکار؛ به ویژگی همنام مدل نما متصل است.</summary>
    public static readonly DependencyProperty IsAutomationOpenProperty =
        DependencyProperty.Register(nameof(IsAutomationOpen), typeof(bool), typeof(DownloadsView), new PropertyMetadata(false, OnIsAutomationOpenChanged));

    public bool IsAutomationOpen
    {
        get => (bool)GetValue(IsAutomationOpenProperty);
        set => SetValue(IsAutomationOpenProperty, value);
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    private static void OnIsAutomationOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DownloadsView)d).AnimateAutomation((bool)e.NewValue);

    /// <summary>بازشدن و بسته‌شدن کارت کنترل خودکار با ارتفاع محتوا و بدون رفتن به صفحه دیگر.</summary>
    private void AnimateAutomation(bool open)
    {
        // When client-area animations are turned off in the system, the duration is zero and the
        // card snaps. Otherwise opening takes 320 ms and closing takes 240 ms.
        var duration = TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? (open ? 320 : 240) : 0);
        var ease = new CubicEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };

        if (open)
        {
            AutomationHost.Visibility = Visibility.Visible;
            // Before the first layout, ActualWidth is 0, so the page width minus 64 is used, with
            // a floor of 300. For example, a 500-wide page measures at 436 and a 320-wide page at
            // 300.
            var width = AutomationHost.ActualWidth > 0 ? AutomationHost.ActualWidth : Math.Max(ActualWidth - 64, 300);
            // Infinite available height yields the card's natural height for that width, which is
            // the grow target.
            AutomationCard.Measure(new Size(width, double.PositiveInfinity));
            var target = AutomationCard.DesiredSize.Height;

            // Starting from ActualHeight lets a reopen during a shrink continue from the current
            // height.
            var grow = new DoubleAnimation(AutomationHost.ActualHeight, target, duration) { EasingFunction = ease };
            grow.Completed += (_, _) =>
            {
                // If the card was closed again before growing finished, cleanup is skipped so the
                // running shrink is not undone.
                if (!IsAutomationOpen) return;
                AutomationHost.BeginAnimation(HeightProperty, null);
                // NaN makes Height automatic again, so the open card follows its content's size.
                AutomationHost.Height = double.NaN;
            };
            AutomationHost.BeginAnimation(HeightProperty, grow);
            AutomationHost.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });
            return;
        }

        // After a completed open Height is NaN, so ActualHeight supplies the pixel height to
        // shrink from.
        var current = double.IsNaN(AutomationHost.Height) ? AutomationHost.ActualHeight : AutomationHost.Height;
        AutomationHost.BeginAnimation(HeightProperty, null);
        // Clearing the animation and pinning the current height as a local value gives the shrink
        // a fixed starting number.
        AutomationHost.Height = current;
        var shrink = new DoubleAnimation(current, 0, duration) { EasingFunction = ease };
        shrink.Completed += (_, _) =>
        {
            // Reopened meanwhile: the grow animation now owns the host.
            if (IsAutomationOpen) return;
            AutomationHost.BeginAnimation(HeightProperty, null);
            AutomationHost.Height = 0;
            AutomationHost.Visibility = Visibility.Collapsed;
        };
        AutomationHost.BeginAnimation(HeightProperty, shrink);
        AutomationHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, duration) { EasingFunction = ease });
    }

    /// <inheritdoc />
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DownloadsViewModel viewModel)
        {
            // Kept so Unloaded detaches from this same instance even if DataContext changes later.
            _subscribed = viewModel;
            viewModel.ListRefreshing += OnListRefreshing;
            viewModel.ListRefreshed += OnListRefreshed;
            // Handlers are attached before initialization, so a refresh raised during
            // InitializeAsync is already handled.
            await viewModel.InitializeAsync();
        }
    }

    /// <inheritdoc />
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed is not null)
        {
            _subscribed.ListRefreshing -= OnListRefreshing;
            _subscribed.ListRefreshed -= OnListRefreshed;
            _subscribed = null;
        }

        // Polling is stopped on the current DataContext, not on the stored _subscribed instance.
        if (DataContext is DownloadsViewModel viewModel)
        {
            viewModel.StopPolling();
        }
    }

    /// <summary>پیش از نوسازی فهرست، موقعیت فعلی را ثبت می‌کند تا در بازسازی ردیف‌ها نپرد.</summary>
    private void OnListRefreshing()
        => _savedOffset = PageScroll.VerticalOffset;

    /// <summary>بعد از نوسازی فهرست، موقعیت قبلی را بازمی‌گرداند.</summary>
    private void OnListRefreshed()
        => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // Run at Loaded priority after the rows are rebuilt, and UpdateLayout ensures the new
            // extent can hold the saved offset.
            PageScroll.UpdateLayout();
            PageScroll.ScrollToVerticalOffset(_savedOffset);
        }));

    /// <summary>
    /// جلوگیری از پیمایش خودکار صفحه هنگام انتقال فوکوس.
    /// کادرهای متنی (مانند جستجو) رفتار خودشان را حفظ می‌کنند.
    /// </summary>
    private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (e.TargetObject is not TextBoxBase)
        {
            // Handling the request stops the ScrollViewer from jumping; text boxes are left out
            // and keep their own scrolling.
            e.Handled = true;
        }
    }

    /// <inheritdoc />
    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero widths, such as an empty or not-yet-laid-out canvas, are skipped.
        if (DataContext is DownloadsViewModel viewModel && e.NewSize.Width > 0)
        {
            viewModel.UpdateChartWidth(e.NewSize.Width);
        }
    }

    #endregion
}
