/*
 * Lists the community translations shared for one content id, sorted by SelectedSort, and lets the
 * player take one. Changing the sort starts a new load. A generation counter makes sure only the
 * newest load fills Items and clears IsBusy, so an older load that finishes late does neither.
 * TakeAsync asks the service to apply a translation and builds a message from the returned counts.
 * It then reloads the list and shows the message afterwards, because a successful load clears
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.Api;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Browses the community's translations of the current game and applies one chosen by the
/// player. When the download brought atmosphere along, the applied result says so, and the
/// player's own writing is left alone.
/// </summary>
public sealed partial class CommunityTranslationsViewModel : ObservableObject
{
    private static readonly PersianCalendar Calendar = new();

    private readonly ITranslationSharingService _service;
    private readonly int _contentId;
    /// <summary>
    /// Each load increases this number and keeps its own copy; a load whose copy no longer matches
    /// has been overtaken by a newer one.
    /// </summary>
    private int _generation;

    public CommunityTranslationsViewModel(ITranslationSharingService service, int contentId)
    {
        _service = service;
        _contentId = contentId;
    }

    /// <summary>The sort choices the view offers.</summary>
    public IReadOnlyList<SortChoice> Sorts { get; } =
    [
        new(SharedTranslationSort.Score, "امتیاز"),
        new(SharedTranslationSort.Updated, "تاریخ بروزرسانی"),
        new(SharedTranslationSort.LineCount, "تعداد خط ترجمه‌شده"),
        new(SharedTranslationSort.GlossaryCount, "تعداد واژه‌ی واژه‌نامه"),
        new(SharedTranslationSort.DownloadCount, "تعداد دریافت"),
    ];

    public ObservableCollection<CommunityTranslationRow> Items { get; } = [];

    [ObservableProperty] private SharedTranslationSort _selectedSort;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isEmpty;

    /// <summary>
    /// The load is started but not awaited, so the sort change returns at once.
    /// </summary>
    partial void OnSelectedSortChanged(SharedTranslationSort value) => _ = LoadAsync();

    public async Task LoadAsync()
    {
        int generation = ++_generation;
        IsBusy = true;
        try
        {
            var result = await _service.ListAsync(_contentId, SelectedSort).ConfigureAwait(true);
            // Example: load 1 starts, then the sort changes and load 2 starts. When load 1's
            // result arrives, 1 != 2, so it returns without touching Items or IsBusy.
            if (generation != _generation) return;

            // The list is cleared before the failure check, so old rows do not stay visible beside
            // the error.
            Items.Clear();
            if (result.IsFailure)
            {
                StatusMessage = "دریافت فهرست از سایت ممکن نشد. اتصال اینترنت را بررسی کنید.";
                // This keeps the view from showing an empty-list state when the fetch failed.
                IsEmpty = false;
                return;
            }
            foreach (var info in result.Value)
                Items.Add(new CommunityTranslationRow(info, DateText(info.UpdatedAtUtc)));
            IsEmpty = Items.Count == 0;
            StatusMessage = string.Empty;
        }
        finally
        {
            if (generation == _generation) IsBusy = false;
        }
    }

    /// <summary>
    /// Converts to local time and writes year/month/day in the Persian calendar with invariant
    /// digits. Month and day are zero-padded, so year 1403, month 7, day 5 gives "1403/07/05".
    /// </summary>
    private static string DateText(DateTime utc)
    {
        DateTime local = utc.ToLocalTime();
        return FormattableString.Invariant(
            $"{Calendar.GetYear(local):0000}/{Calendar.GetMonth(local):00}/{Calendar.GetDayOfMonth(local):00}");
    }

    [RelayCommand]
    private async Task TakeAsync(CommunityTranslationRow? row)
    {
        // A running load or take sets IsBusy, so a take cannot start during either.
        if (row is null || IsBusy) return;
        IsBusy = true;
        StatusMessage = "در حال دریافت…";
        string message;
        try
        {
            var result = await _service.TakeAsync(_contentId, row.Info.Id).ConfigureAwait(true);
            message = result.IsFailure
                ? result.Error!.Message
                : $"{result.Value.LinesAdded:N0} جمله و {result.Value.GlossaryAdded:N0} واژه‌ی تازه اضافه شد"
                  + (result.Value.AtmosphereApplied ? "، و فضا و لحن بازی هم گرفته شد (در تنظیمات همین بازی می‌بینید)" : string.Empty)
                  + ". از اجرای بعدیِ بازی با فارسی‌ساز استفاده می‌شود؛ چیزی از نوشته‌های خودتان عوض نشد.";
        }
        finally
        {
            // IsBusy is cleared before the reload, because LoadAsync sets and clears it on its
            // own.
            IsBusy = false;
        }
        // Counts change after a take; refresh so the list stays current.
        await LoadAsync().ConfigureAwait(true);
        // The message is set after the reload, because a successful reload would otherwise blank
        // it.
        StatusMessage = message;
    }
}

/// <summary>One sort button: its value and label under a shared selection.</summary>
public sealed record SortChoice(SharedTranslationSort Sort, string Title);

/// <summary>One translation row as the template reads it.</summary>
public sealed class CommunityTranslationRow
{
    public CommunityTranslationRow(SharedTranslationInfo info, string dateText)
    {
        Info = info;
        // The score shows at most one decimal: 4.0 prints as "4" and 3.5 as "3.5".
        Title = $"{info.Contributor} · امتیاز {info.Score:0.#}";
        Detail = $"{info.LineCount:N0} جمله ({info.ManualLineCount:N0} دست‌ساز) · {info.GlossaryCount:N0} واژه"
                 + (info.HasAtmosphere ? " · فضا و لحن" : string.Empty)
                 + $" · {EngineName(info.ProviderId)} · {dateText} · {info.DownloadCount:N0} دریافت";
    }

    public SharedTranslationInfo Info { get; }
    public string Title { get; }
    public string Detail { get; }

    /// <summary>
    /// A provider id not listed here is shown as the raw id.
    /// </summary>
    private static string EngineName(string id) => id switch
    {
        "gemini" => "Gemini",
        "openai" => "GPT / OpenAI",
        "gapgpt" => "GapGPT",
        "google-free" => "گوگل (رایگان)",
        _ => id,
    };
}
