using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.UI.Services;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// هشدارهای شناسایی‌شونده. خودِ فهرست فقط از سرور می‌آید ([IAttentionCenterService.Entries])؛
/// این ViewModel تنها نگاشت هر <see cref="AttentionKind"/> به یک عمل معتبر و مسیر UI را دارد.
/// </summary>
public sealed partial class AttentionCenterViewModel : ObservableObject
{
    private readonly IAttentionCenterService _center;
    private readonly IGameLifecycleService _lifecycle;
    private readonly INavigationService _navigation;
    private readonly DownloadsViewModel _downloadsPage;
    private readonly DispatcherTimer _timer;

    public ObservableCollection<AttentionRowViewModel> Rows { get; } = [];

    public AttentionCenterViewModel(
        IAttentionCenterService center,
        IGameLifecycleService lifecycle,
        INavigationService navigation,
        DownloadsViewModel downloadsPage)
    {
        _center = center;
        _lifecycle = lifecycle;
        _navigation = navigation;
        _downloadsPage = downloadsPage;

        // Changed may be raised off the UI thread; Rows is bound to the view, so rebuilding is
        // marshalled to the dispatcher first.
        _center.Changed += (_, _) => OnUi(Rebuild);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // The timer ticks on the UI thread and RefreshAsync swallows non-cancellation failures, so
        // a failed refresh never stops later ticks.
        _timer.Tick += async (_, _) => await RefreshAsync().ConfigureAwait(true);
        _timer.Start();

        // The first refresh runs six seconds after construction, then every 45 seconds by timer;
        // the continuation hops back to the UI thread through OnUi.
        _ = Task.Delay(TimeSpan.FromSeconds(6)).ContinueWith(
            _ => OnUi(() => _ = RefreshAsync()), TaskScheduler.Default);
    }

    /// <summary>
    /// Count, HasAlerts, IsEmpty and CountText are derived from Rows and get no change notice of
    /// their own; Rebuild raises them by hand.
    /// </summary>
    public int Count => Rows.Count;
    public bool HasAlerts => Count > 0;
    public bool IsEmpty => Count == 0;

    /// <summary>نشان روی زنگ: بیش از ۹۹ به‌صورت «۹۹+».</summary>
    public string CountText => Count > 99
        ? PersianFormat.Number(99) + "+"
        : PersianFormat.Number(Count);

    /// <summary>
    /// Errors are only traced so the bell keeps its previous rows; cancellation still propagates to
    /// the caller.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            await _center.RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Attention refresh failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        // یک رفرش پیش از نمایش: اگر یک پدیدارشدن تاخیری تازه مانده، لحظهٔ بازکردن دیده می‌شود.
        await RefreshAsync().ConfigureAwait(true);
        _ = ModalWindow.PlaceOver(new AttentionWindow(this));
    }

    [RelayCommand]
    private async Task DismissAllAsync()
    {
        // With no rows, no confirmation is shown and the server is not called.
        if (Rows.Count == 0)
        {
            return;
        }

        // هر هشدار فقط اگر مشکلش رفع شود و دوباره پیش بیاید بازمی‌گردد، بنابراین محوِ همه موقت است.
        var confirmed = ModalWindow.PlaceOver(new ConfirmWindow(
            "پاک کردن همه‌ی هشدارها",
            $"ممکن است مشکل بعضی از این {PersianFormat.Number(Rows.Count)} هشدار هنوز برطرف نشده باشد. مطمئنید که همه پاک شوند؟",
            "هر هشدار فقط اگر مشکلش رفع شود و دوباره پیش بیاید دوباره دیده می‌شود.",
            "بله، همه پاک شود",
            "انصراف"));
        // ShowDialog-style results are nullable; closing the window yields null, which counts as
        // cancel.
        if (confirmed is true)
        {
            await _center.DismissAllAsync().ConfigureAwait(true);
        }
    }

    private void Rebuild()
    {
        // Rows is rebuilt wholesale from the server list, so a row's commands always capture that
        // entry as of the latest Changed.
        Rows.Clear();
        foreach (var entry in _center.Entries)
        {
            var (label, action) = ActionFor(entry.Item);
            Rows.Add(new AttentionRowViewModel(
                entry,
                label,
                action,
                new AsyncRelayCommand(() => ConfirmDismissAsync(entry))));
        }

        // Raised after the loop so bindings see the final count once, not once per added row.
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(HasAlerts));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
    }

    /// <summary>پیش از پاک کردن یک هشدار از کاربر تأیید می‌گیرد.</summary>
    private async Task ConfirmDismissAsync(AttentionEntry entry)
    {
        var confirmed = ModalWindow.PlaceOver(new ConfirmWindow(
            "پاک کردن هشدار",
            "ممکن است مشکل هنوز برطرف نشده باشد. مطمئنید که این هشدار پاک شود؟",
            $"«{entry.Item.Title}»: {entry.Item.Message}",
            "بله، پاک شود",
            "انصراف"));
        if (confirmed is true)
        {
            await _center.DismissAsync(entry.Key).ConfigureAwait(true);
        }
    }

    /// <summary>هر نوع هشدار تنها عملِ معتبرِ خودش را می‌گیرد؛ «مشاهده» بسته به نوع به کجا می‌رود.</summary>
    private (string Label, ICommand Action) ActionFor(AttentionItem item) => item.Kind switch
    {
        AttentionKind.InstallFailed when item.OperationId is { } operationId =>
            ("تلاش دوباره", Then(() => _lifecycle.RetryAsync(operationId))),
        AttentionKind.ReadyToInstall when item.OperationId is { } operationId =>
            ("شروع نصب", Then(() => _lifecycle.StartInstallAsync(operationId))),
        AttentionKind.DownloadFailed or AttentionKind.ManualInstall
            => ("مشاهده", Close(() => { _navigation.NavigateToDownloads(); _downloadsPage.ShowInstallationsTabCommand.Execute(null); })),
        AttentionKind.ExecutableMissing
            => ("مشاهده", Close(_navigation.NavigateToInstalledGames)),
        AttentionKind.LowDisk
            => ("مشاهده", Close(_navigation.NavigateToSettings)),
        AttentionKind.NewVersion when item.ContentId > 0
            => ("مشاهده", Close(() => _navigation.NavigateToGameDetails(item.ContentId))),
        _ => (string.Empty, null)
    };

    /// <summary>
    /// عمل را اجرا می‌کند و پس از موفقیت آن، فهرست هشدارها را از سرور تازه می‌کند.
    /// </summary>
    private ICommand Then(Func<Task> work) => new AsyncRelayCommand(async () =>
    {
        // If work throws, the refresh is skipped and the exception stays with the
        // AsyncRelayCommand.
        await work().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    });

    /// <summary>پنجره‌های هشدارِ باز را می‌بندد و سپس به مسیر مقصد می‌رود.</summary>
    private static ICommand Close(Action go) => new RelayCommand(() =>
    {
        // ToList snapshots the window list because closing a window changes
        // Application.Current.Windows during iteration.
        foreach (var window in Application.Current.Windows.OfType<AttentionWindow>().ToList())
        {
            window.CloseForNavigation();
        }

        // Navigation happens only after every alert window has closed.
        go();
    });

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or already on the UI thread, the action runs inline;
        // otherwise it is queued without waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.InvokeAsync(action);
    }
}
