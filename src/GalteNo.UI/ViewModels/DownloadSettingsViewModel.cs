/*
 * Applies per-download settings (speed limit, auto-install override, destination folder and queue
 * position) to every part id in PartIds at once. Each apply command first checks its bound input,
 * then hands work to RunAsync, which raises IsBusy and clears StatusMessage around the call.
 * Inside, the service is called once per part concurrently, and the first failed result, if any,
 * decides the status text. InitializeAutoInstallMode maps a stored override onto the option text
 * the form binds to.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

// فرم کوچک کنار لیست دانلودها که رفتار هر دانلود را تغییر می‌دهد:
// محدودیت سرعت، نصب خودکار، مسیر ذخیره‌سازی و ترتیب در صف.
public sealed partial class DownloadSettingsViewModel : ObservableObject
{
    private readonly IDownloadManagerService _downloadManagerService;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    public DownloadSettingsViewModel(IDownloadManagerService downloadManagerService)
    {
        _downloadManagerService = downloadManagerService;
    }

    public required string GroupTitle { get; init; }

    // شناسهٔ بخش‌هایی که «همگی» عملیات روی آنها اعمال می‌شود.
    public required IReadOnlyList<Guid> PartIds { get; init; }

    // اگر دانلود همین الان شروع شده باشد تغییر پوشه مقصد ناامن خواهد بود.
    public required bool HasStarted { get; init; }

    public required bool IsQueued { get; init; }

    public required bool CanChangeAutoInstall { get; init; }

    /// <summary>
    /// Inverse flag so the view can bind a disabled or locked state directly.
    /// </summary>
    public bool AutoInstallLocked => !CanChangeAutoInstall;

    public IDownloadFoldersService FoldersService { get; init; }

    public ObservableCollection<string> Folders { get; } = [];

    public bool CanChangeDestination => !HasStarted;

    // ترتیب در صف چند بخشی است که هنوز شروع نشده‌اند.
    public bool CanReorder => IsQueued;

    [ObservableProperty]
    private string _destinationFolder = string.Empty;

    [ObservableProperty]
    private string _speedLimitKbpsText = "0";

    // ۰ یعنی «نامحدود» و محدودیت را حذف می‌کند؛ هر عدد دیگر همان کیلوبایت/ثانیه است.
    [RelayCommand]
    private async Task ApplySpeedLimitAsync()
    {
        // Parsing uses the invariant culture with ASCII digits, so "250" gives 250, while "-5",
        // "abc", non-ASCII digits or values beyond int range fail here and no service call is
        // made.
        if (!int.TryParse(SpeedLimitKbpsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var speedLimitKbps) || speedLimitKbps < 0)
        {
            StatusMessage = "محدودیت سرعت باید یک عدد صحیح و غیرمنفی باشد (۰ یعنی نامحدود).";
            return;
        }

        await RunAsync(async () =>
        {
            // All parts are updated concurrently, and the status is set only after every call
            // finishes. With an empty PartIds the result array is empty, so the success message is
            // shown.
            var results = await Task.WhenAll(PartIds.Select(id => _downloadManagerService.SetSpeedLimitAsync(id, speedLimitKbps)));
            // Only the first failure is reported. Parts whose calls succeeded keep the new limit
            // even when another part fails.
            var failure = results.FirstOrDefault(r => r.IsFailure);
            StatusMessage = failure is null
                ? speedLimitKbps > 0 ? $"محدودیت سرعت روی {speedLimitKbps} کیلوبایت/ثانیه اعمال شد." : "محدودیت سرعت برداشته شد."
                : "خطا در اعمال محدودیت سرعت: " + failure.Error.Message;
        });
    }

    public static IReadOnlyList<string> AutoInstallModeOptions { get; } =
    [
        "پیش‌فرض (طبق تنظیمات کلی)",
        "همیشه روشن برای این دانلود",
        "همیشه خاموش برای این دانلود",
    ];

    [ObservableProperty]
    private string _autoInstallModeText = AutoInstallModeOptions[0];

    /// <summary>
    /// A null override selects option 0, which means the global setting applies.
    /// </summary>
    public void InitializeAutoInstallMode(bool? autoInstallOverride)
    {
        AutoInstallModeText = autoInstallOverride switch
        {
            true => AutoInstallModeOptions[1],
            false => AutoInstallModeOptions[2],
            _ => AutoInstallModeOptions[0],
        };
    }

    // متن گزینهٔ انتخاب شده را به همان مقدارهای پشتیبان `true`/`false`/`null` تبدیل می‌کند.
    [RelayCommand]
    private async Task ApplyAutoInstallModeAsync()
    {
        // The match is on the exact option text. Any text other than options 1 and 2 maps to null,
        // the global default.
        bool? overrideValue = AutoInstallModeText == AutoInstallModeOptions[1]
            ? true
            : AutoInstallModeText == AutoInstallModeOptions[2]
                ? false
                : null;

        await RunAsync(async () =>
        {
            var results = await Task.WhenAll(PartIds.Select(id => _downloadManagerService.SetAutoInstallOverrideAsync(id, overrideValue)));
            var failure = results.FirstOrDefault(r => r.IsFailure);
            StatusMessage = failure is null
                ? "تنظیم نصب خودکار ذخیره شد."
                : "خطا در تنظیم نصب خودکار: " + failure.Error.Message;
        });
    }

    [RelayCommand]
    private Task MoveUpAsync() => MoveAsync(-1);

    [RelayCommand]
    private Task MoveDownAsync() => MoveAsync(1);

    /// <summary>
    /// The same delta is sent for each part, so -1 moves every part up one place and +1 moves every
    /// part down one place.
    /// </summary>
    private Task MoveAsync(int delta) => RunAsync(async () =>
    {
        var results = await Task.WhenAll(PartIds.Select(id => _downloadManagerService.MoveInQueueAsync(id, delta)));
        var failure = results.FirstOrDefault(r => r.IsFailure);
        StatusMessage = failure is null ? "ترتیب در صف به‌روزرسانی شد." : "خطا در جابه‌جایی در صف: " + failure.Error.Message;
    });

    [RelayCommand]
    private async Task ApplyDestinationAsync()
    {
        // Whitespace-only paths are rejected as well as empty ones, before any service call.
        if (string.IsNullOrWhiteSpace(DestinationFolder))
        {
            StatusMessage = "مسیر ذخیره‌سازی نمی‌تواند خالی باشد.";
            return;
        }

        await RunAsync(async () =>
        {
            var results = await Task.WhenAll(PartIds.Select(id => _downloadManagerService.ChangeDestinationAsync(id, DestinationFolder)));
            var failure = results.FirstOrDefault(r => r.IsFailure);
            StatusMessage = failure is null
                ? "مسیر ذخیره‌سازی با موفقیت تغییر کرد."
                : "خطا در تغییر مسیر: " + failure.Error.Message;
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Clearing the message first keeps a stale result from an earlier command from showing
        // while this one runs.
        IsBusy = true;
        StatusMessage = null;
        try
        {
            await action();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
