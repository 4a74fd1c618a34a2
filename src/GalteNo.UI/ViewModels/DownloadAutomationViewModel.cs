using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Domain.Settings;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Drives the download-automation panel: the "download within hours"
/// schedule and the "go slower while a game runs" throttle. It saves the
/// fields as one <see cref="DownloadAutomation"/> snapshot — text fields are
/// saved as the user types, toggles save immediately.
/// </summary>
public sealed partial class DownloadAutomationViewModel : ObservableObject
{
    private readonly IDownloadAutomationService _service;

    /// <summary>
    /// Stops the property changes in <see cref="InitializeAsync"/> writing the
    /// settings straight back.
    /// </summary>
    private bool _loading;

    public DownloadAutomationViewModel(IDownloadAutomationService service)
    {
        _service = service;
    }

    /// <summary>
    /// Loads the saved settings into the fields without saving them back.
    /// </summary>
    public async Task InitializeAsync()
    {
        var settings = await _service.GetAsync();
        // Set only after the await, so the property writes below run with the flag up; each
        // generated change hook would otherwise call SaveAsync and write back the values just
        // read.
        _loading = true;
        try
        {
            ScheduleEnabled = settings.ScheduleEnabled;
            WindowStartText = DownloadAutomationLogic.FormatTime(settings.WindowStartMinutes);
            WindowEndText = DownloadAutomationLogic.FormatTime(settings.WindowEndMinutes);
            ThrottleEnabled = settings.ThrottleDuringGameEnabled;
            ThrottleKbpsText = settings.ThrottleKbps.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Message = string.Empty;
        }
        finally
        {
            // Cleared in finally so a throwing formatter cannot leave the view model unable to
            // save again.
            _loading = false;
        }
    }

    [ObservableProperty]
    private bool _scheduleEnabled;

    [ObservableProperty]
    private string _windowStartText = "01:00";

    [ObservableProperty]
    private string _windowEndText = "07:00";

    [ObservableProperty]
    private bool _throttleEnabled;

    [ObservableProperty]
    private string _throttleKbpsText = "512";

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>
    /// Fire-and-forget: a save fails into Message rather than throwing to the setter, except for
    /// cancellation, which is not caught.
    /// </summary>
    partial void OnScheduleEnabledChanged(bool value) => _ = SaveAsync();

    partial void OnWindowStartTextChanged(string value) => _ = SaveAsync();

    partial void OnWindowEndTextChanged(string value) => _ = SaveAsync();

    partial void OnThrottleEnabledChanged(bool value) => _ = SaveAsync();

    partial void OnThrottleKbpsTextChanged(string value) => _ = SaveAsync();

    /// <summary>
    /// Validates the fields and saves them. Garbage becomes an inline message
    /// and nothing is saved.
    /// </summary>
    private async Task SaveAsync()
    {
        // Without this guard, loading five fields would start five saves of a half-filled
        // snapshot.
        if (_loading)
        {
            return;
        }

        // Both times must parse before anything is saved; one bad field blocks the whole snapshot,
        // so a half-typed time never reaches the service.
        if (!DownloadAutomationLogic.TryParseTime(WindowStartText, out var startMinutes)
            || !DownloadAutomationLogic.TryParseTime(WindowEndText, out var endMinutes))
        {
            Message = "ساعت را به‌شکل «ساعت:دقیقه» بنویسید، مثل ۰۱:۳۰.";
            return;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "1,024" or "-5" fail here
        // rather than hitting the range check.
        if (!int.TryParse(ThrottleKbpsText,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var kbps)
            || kbps is < 16 or > 1_000_000)
        {
            Message = "سرعت را به کیلوبایت در ثانیه بنویسید (از ۱۶ تا ۱۰۰۰۰۰۰).";
            return;
        }

        // Cleared before the await so an earlier validation message goes away as soon as the input
        // is valid.
        Message = string.Empty;
        try
        {
            await _service.SaveAsync(new Domain.Settings.DownloadAutomation
            {
                ScheduleEnabled = ScheduleEnabled,
                WindowStartMinutes = startMinutes,
                WindowEndMinutes = endMinutes,
                ThrottleDuringGameEnabled = ThrottleEnabled,
                ThrottleKbps = kbps,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Message = "تنظیمات ذخیره نشد.";
            Trace.TraceWarning($"Download automation could not be saved: {ex.GetType().Name}");
        }
    }
}
