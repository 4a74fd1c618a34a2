using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.UI.Services;
using GalteNo.Common.Formatting;
using GalteNo.UI.Utilities;
using GalteNo.UI.Views.Modal;
using Application = System.Windows.Application;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One release's notes, read from <c>releases.json</c>.
/// </summary>
public sealed record ReleaseNote(string Version, DateOnly Date, IReadOnlyList<string> Changes)
{
    public string DateText => PersianFormat.LongDate(Date.ToDateTime(TimeOnly.MinValue));
    public string Title => "نسخه " + PersianFormat.Digits(Version);
}

/// <summary>
/// The درباره برنامه page: what the launcher is, the auto-update controls, and the release notes
/// from <c>releases.json</c>.
/// </summary>
public sealed partial class AboutViewModel : ObservableObject, IDisposable
{
    private static readonly JsonSerializerOptions ReleaseJson = new() { PropertyNameCaseInsensitive = true };

    private sealed record ReleaseEntry(string Version, string Date, List<string> Notes);

    private readonly ILauncherUpdateService _updates;
    private readonly Dispatcher? _dispatcher;

    public string Name { get; } = "GalteNo";
    public string VersionText { get; } = "نسخه " + PersianFormat.Digits(AppVersion.Current);

    public string Description { get; } =
        "لانچر سکانس برای جست‌وجو، دانلود، نصب و اجرای بازی‌ها و مدیریت کتابخانه‌ی شخصی شماست. بازی‌ها، دانلودها، زمان‌های بازی و تنظیمات روی همین رایانه نگه‌داری می‌شوند و بدون اینترنت هم کار می‌کنند؛ فقط خریدن، دیدن فروشگاه و حساب کاربری به اینترنت نیاز دارند.";

    /// <summary>Release notes from <c>releases.json</c>, newest first.</summary>
    public IReadOnlyList<ReleaseNote> Releases { get; }
    public bool HasReleases => Releases.Count > 0;
    public bool HasNoReleases => Releases.Count == 0;

    /// <summary>What the launcher can do, with how complete each part is — in plain words, so a user knows
    /// what to expect and what might still change.</summary>
    public IReadOnlyList<FeatureLine> Features { get; } =
    [
        new("دانلود و نصب بازی", FeatureStage.Stable,
            "دانلود چندبخشی، ادامه پس از قطع، صف و زمان‌بندی، نصب خودکار."),
        new("کتابخانه، جزئیات و نمودار فعالیت", FeatureStage.Stable,
            "کتابخانه‌ی محلی، زمان بازی، اجراهای اخیر و آمار هر بازی."),
        new("ورود / ثبت‌نام با حساب سایت", FeatureStage.Stable,
            "ورود با پیامک؛ شماره‌ی بدون حساب همان لحظه حساب می‌گیرد. بدون ورود فقط صفحه‌ی «خانه» باز است."),
        new("اعلان‌ها", FeatureStage.Stable,
            "اعلان‌های لانچر و حساب سایت؛ بخش تنظیمات اعلان تازه است."),
        new("انتقال بازی بین پوشه‌ها", FeatureStage.Experimental,
            "بازی‌هایی که با نصب‌کننده‌ی خودشان نصب شده‌اند (مثل ریپک‌ها) عمداً منتقل نمی‌شوند."),
        new("فارسی‌ساز زنده", FeatureStage.Developing,
            "هنوز ناپایدار است و در حال توسعه: روی بعضی بازی‌ها خوانا نیست، بازی تمام‌صفحه‌ی انحصاری پشتیبانی نمی‌شود و ترجمه ممکن است کند یا ناقص باشد."),
    ];

    /// <summary>Plain statements about how the launcher behaves, shown under «چه چیزهایی بدانید» —
    /// concrete enough that someone deciding whether to keep the app can do so.</summary>
    public IReadOnlyList<string> Notes { get; } =
    [
        "با بستن پنجره، لانچر در Tray می‌ماند تا دانلودها ادامه پیدا کنند (از تنظیمات قابل‌تغییر است).",
        "فایل‌های بازی‌های شما هرگز بدون تأیید خودتان حذف یا جابه‌جا نمی‌شوند.",
        "نسخه‌ی فعلی پیش از انتشار عمومی است؛ اگر خطایی دیدید، متن اعلان یا پنجره‌ی خطا را برای پشتیبانی بفرستید.",
    ];

    public AboutViewModel(ILauncherUpdateService updates)
    {
        _updates = updates;
        // Application.Current is captured once here, because the service raises its events from
        // other threads.
        _dispatcher = Application.Current?.Dispatcher;
        Releases = LoadReleases();
        _updates.Changed += OnUpdatesChanged;
    }

    /// <summary>
    /// Release notes from the embedded <c>releases.json</c> — one entry per version, newest
    /// first. A missing or malformed file leaves the section out rather than breaking the page.
    /// </summary>
    private static List<ReleaseNote> LoadReleases()
    {
        try
        {
            using Stream? stream = typeof(AboutViewModel).Assembly.GetManifestResourceStream("releases.json");
            if (stream is null)
            {
                return [];
            }

            // A JSON null deserializes to null and is treated as an empty list. Entries with a
            // blank version or an unparseable date are dropped instead of failing the whole file.
            return (JsonSerializer.Deserialize<List<ReleaseEntry>>(stream, ReleaseJson) ?? [])
                .Where(e => !string.IsNullOrWhiteSpace(e.Version)
                            && DateOnly.TryParse(e.Date, System.Globalization.CultureInfo.InvariantCulture, out _))
                .Select(e => new ReleaseNote(
                    e.Version,
                    DateOnly.Parse(e.Date, System.Globalization.CultureInfo.InvariantCulture),
                    e.Notes ?? []))
                .OrderByDescending(r => AppServices.LauncherVersion.TryParse(r.Version, out Version? v) ? v : new Version(0, 0))
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Trace.TraceWarning($"Could not read the release notes: {ex.Message}");
            return [];
        }
    }

    public bool HasUpdate => _updates.Available is not null;
    public string UpdateTitle => _updates.Available is { } a
        ? "نسخه‌ی " + PersianFormat.Digits(a.Version) + (a.IsBeta ? " (آزمایشی)" : string.Empty) + " آماده است"
        : string.Empty;
    /// <summary>
    /// DateOnly.MinValue means the update carries no date, so the date line is left blank.
    /// </summary>
    public string UpdateDate => _updates.Available is { Date: var d } && d > DateOnly.MinValue
        ? PersianFormat.LongDate(d.ToDateTime(TimeOnly.MinValue))
        : string.Empty;
    public IReadOnlyList<string> UpdateNotes => _updates.Available?.Notes ?? [];
    /// <summary>Plain statement of state, under the buttons.</summary>
    public string StatusLine => _updates.Status switch
    {
        LauncherUpdateStatus.Checking => "در حال بررسی…",
        LauncherUpdateStatus.Downloading => "در حال دانلود… " + PersianFormat.Number((long)Math.Round(_updates.Progress * 100)) + "٪",
        LauncherUpdateStatus.Ready => "دانلود و بررسی شد. با نصب، لانچر یک بار بسته و دوباره باز می‌شود.",
        LauncherUpdateStatus.NoToken or LauncherUpdateStatus.Failed => _updates.Message ?? string.Empty,
        LauncherUpdateStatus.Available => "برای نصب، ابتدا دانلود کنید.",
        _ => LastCheckedText,
    };

    /// <summary>Only the red error state uses the alert style; info notes stay quiet surface text.</summary>
    public bool StatusIsError => _updates.Status == LauncherUpdateStatus.Failed;

    public string LastCheckedText => _updates.LastCheckedUtc is { } at
        ? "آخرین بررسی: " + PersianFormat.Relative(at.ToLocalTime(), DateTime.Now)
        : "هنوز بررسی نشده است.";

    public double ProgressPercent => _updates.Progress * 100;

    public bool IsDownloading => _updates.Status == LauncherUpdateStatus.Downloading;
    /// <summary>
    /// Checking is blocked while a check or download is running, and after a download is ready, so
    /// an install that is waiting cannot be replaced.
    /// </summary>
    public bool CanCheck => _updates.Status is not (LauncherUpdateStatus.Checking or LauncherUpdateStatus.Downloading or LauncherUpdateStatus.Ready);
    /// <summary>
    /// The "or" joins the two status patterns, so Failed allows a retry only when an update is
    /// actually known.
    /// </summary>
    public bool CanDownload => HasUpdate && _updates.Status is LauncherUpdateStatus.Available or LauncherUpdateStatus.Failed;
    public bool CanInstall => _updates.Status == LauncherUpdateStatus.Ready;
    public string DownloadSizeText => _updates.DownloadSize > 0
        ? "حجم دانلود: " + PersianFormat.Bytes(_updates.DownloadSize) + (_updates.DownloadIsDelta ? " (به‌روزرسانی کوچک؛ فقط فایل‌های تغییرکرده)" : string.Empty)
        : string.Empty;
    public bool UpdateIsBeta => _updates.Available?.IsBeta ?? false;

    public bool IncludeBeta
    {
        get => _updates.IncludeBeta;
        // Setting the same value again does nothing. The service call is not awaited, so the
        // getter may return the old value until Changed fires.
        set { if (value != _updates.IncludeBeta) _ = _updates.SetIncludeBetaAsync(value); }
    }

    public bool AutoCheck
    {
        get => _updates.AutoCheck;
        set { if (value != _updates.AutoCheck) _ = _updates.SetAutoCheckAsync(value); }
    }

    [RelayCommand]
    private Task CheckAsync() => _updates.CheckAsync(manual: true);

    [RelayCommand]
    private Task DownloadAsync() => _updates.DownloadAsync();

    [RelayCommand]
    private void Install()
    {
        // Installing closes the launcher and starts it again, so ask first.
        if (!MessageModal.Confirm(
                "نصب به‌روزرسانی",
                "لانچر بسته می‌شود و چند ثانیه بعد با نسخه‌ی تازه دوباره باز می‌شود. دانلودهای در جریان متوقف می‌شوند و بعد از باز شدن دوباره می‌توانید ادامه دهید. اگر بازی‌ای در حال اجراست، ابتدا آن را ببندید تا زمان بازی درست ثبت شود. بازی‌ها و تنظیمات شما دست‌نخورده می‌ماند.",
                "نصب و راه‌اندازی دوباره",
                "انصراف"))
        {
            return;
        }

        // A non-null result is the message explaining why the install could not start. In that
        // case the launcher stays open.
        string? failure = _updates.StartInstall();
        if (failure is not null)
        {
            MessageModal.Show("نصب نشد", failure, MessageKind.Error);
            return;
        }

        // The main window gets its own exit path when it is present; otherwise the app simply
        // shuts down.
        if (Application.Current?.MainWindow is MainWindow window)
        {
            window.ExitForUpdate();
        }
        else
        {
            Application.Current?.Shutdown();
        }
    }

    /// <summary>
    /// The service outlives this page, so the handler must be removed to stop the service from
    /// keeping this object alive.
    /// </summary>
    public void Dispose() => _updates.Changed -= OnUpdatesChanged;

    private void OnUpdatesChanged(object? sender, EventArgs e)
    {
        // The service reports from background tasks; the page is on the UI thread.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            // An empty property name tells WPF bindings that every property may have changed.
            // Nearly all members here read straight from the service, so one event refreshes the
            // whole page instead of naming each property.
            OnPropertyChanged(string.Empty);
        }
        else
        {
            // BeginInvoke queues the refresh without blocking the service's background thread
            // while it waits for the UI.
            _dispatcher.BeginInvoke(() => OnPropertyChanged(string.Empty));
        }
    }
}
