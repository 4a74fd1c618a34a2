/*
 * Pages through the translation memory for one content id, 40 rows at a time, through the service.
 * Search changes are debounced by 300 ms before reloading. Every reload first flushes dirty rows,
 * and while StartAutoSave's timer runs the same flush repeats on each tick. Single rows can also
 * be saved or deleted directly, and StatusMessage reports the last outcome. Rows, Total and
 * Summary stay in step through Refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>مرور، جستجو و ویرایش رم ترجمه همین قسمت — ترجمه‌های ذخیره شده.</summary>
public sealed partial class TranslationMemoryViewModel : ObservableObject, IDisposable
{
    // ویرایش‌های یک صفحه هر 30 ثانیه خودکار ذخیره می‌شوند.
    private const int PageSize = 40;
    public static readonly TimeSpan AutoSaveInterval = TimeSpan.FromSeconds(30);
    private readonly ITranslationMemoryService _service;
    private readonly int _contentId;
    /// <summary>
    /// A debounce counter: each search change increments it, and only the call holding the latest
    /// value reloads.
    /// </summary>
    private int _generation;
    private System.Windows.Threading.DispatcherTimer? _autoSave;
    /// <summary>
    /// Guards FlushAsync against overlapping runs, for example a timer tick arriving while a reload
    /// is already flushing.
    /// </summary>
    private bool _saving;
    public ObservableCollection<MemoryLineViewModel> Rows { get; } = [];
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanLoadMore))] private int _total;
    [ObservableProperty] private bool _nothingFound;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;

    public TranslationMemoryViewModel(ITranslationMemoryService service, int contentId)
    {
        _service = service;
        _contentId = contentId;
    }

    /// <summary>تایمر ذخیره خودکار — صفحه فعال نگه می‌دارد تا مرور مستقیم هم ذخیره کند.</summary>
    public void StartAutoSave()
    {
        if (_autoSave is not null) return;
        _autoSave = new System.Windows.Threading.DispatcherTimer { Interval = AutoSaveInterval };
        // DispatcherTimer ticks on the dispatcher thread, so Rows is read on the same thread that
        // binds it.
        _autoSave.Tick += async (_, _) => await FlushAsync(automatic: true);
        _autoSave.Start();
    }

    public void Dispose()
    {
        _autoSave?.Stop();
        // Clearing the field lets a later StartAutoSave create a fresh timer.
        _autoSave = null;
    }

    public async Task FlushAsync(bool automatic = false)
    {
        if (_saving) return; // ذخیره دوگانه هم‌زمان نیست
        // The dirty rows are snapshotted so rows added or removed during the awaits do not disturb
        // the loop.
        var dirty = Rows.Where(r => r.IsDirty).ToList();
        if (dirty.Count == 0) return;
        _saving = true;
        try
        {
            var saved = 0;
            foreach (var row in dirty)
            {
                // The value sent is captured before the await and passed to MarkSaved, so the row
                // is marked with what was actually stored rather than with what it holds
                // afterwards.
                var translation = row.Translation;
                var result = await _service.EditAsync(row.Line, translation);
                // A failed row does not stop the others, and it stays dirty for the next flush.
                if (result.IsFailure) { StatusMessage = result.Error.Message; continue; }
                row.MarkSaved(translation);
                saved++;
            }

            // The success line is written only if at least one row was saved, so an earlier error
            // message may be overwritten.
            if (saved > 0) StatusMessage = $"{(automatic ? "ذخیره‌ی خودکار: " : "ذخیره شد: ")}{saved:N0} جمله · {DateTime.Now:HH:mm:ss}";
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// For example, a Total of 100 with 40 rows loaded gives true.
    /// </summary>
    public bool CanLoadMore => Rows.Count < Total;

    private async Task ReloadAfterPauseAsync()
    {
        // Typing "ab" quickly starts two calls, numbered 1 and 2; call 1 wakes, sees 2, and
        // returns, so only one search runs.
        var generation = ++_generation;
        await Task.Delay(300);
        if (generation != _generation) return;
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Pending edits are saved before the rows are cleared so they are not discarded.
        await FlushAsync();
        var page = await _service.SearchAsync(_contentId, Search, 0, PageSize);
        // Rows are cleared only after the new page arrives, so the old list stays visible during
        // the query.
        Rows.Clear();
        foreach (var entry in page.Lines) Rows.Add(new MemoryLineViewModel(entry));
        Total = page.Total;
        Refresh();
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // The offset is the number of rows already loaded, so the next 40 are appended.
        var page = await _service.SearchAsync(_contentId, Search, Rows.Count, PageSize);
        foreach (var entry in page.Lines) Rows.Add(new MemoryLineViewModel(entry));
        Total = page.Total;
        Refresh();
    }

    partial void OnSearchChanged(string value)
    {
        _ = ReloadAfterPauseAsync();
    }

    private void Refresh()
    {
        NothingFound = Rows.Count == 0;
        // For example, a Total of 100 with 40 rows gives the count of 100 plus "40 shown"; a Total
        // of 0 gives an empty summary.
        Summary = Total == 0 ? string.Empty : $"{Total:N0} جمله{(Rows.Count < Total ? $" · {Rows.Count:N0} مورد نمایش داده شده" : string.Empty)}";
        OnPropertyChanged(nameof(CanLoadMore));
    }

    [RelayCommand]
    private async Task SaveRowAsync(MemoryLineViewModel? row)
    {
        // Clean rows are skipped without calling the service.
        if (row is null || !row.IsDirty) return;
        var translation = row.Translation;
        var result = await _service.EditAsync(row.Line, translation);
        if (result.IsFailure) { StatusMessage = result.Error.Message; return; }
        StatusMessage = "ترجمه‌ی شما ذخیره شد و همیشه برای این جمله استفاده می‌شود.";
        row.MarkSaved(translation);
    }

    [RelayCommand]
    private async Task DeleteRowAsync(MemoryLineViewModel? row)
    {
        if (row is null) return;
        var result = await _service.DeleteAsync(row.Line);
        if (result.IsFailure) { StatusMessage = result.Error.Message; return; }
        Rows.Remove(row);
        // Total is decremented locally instead of being re-queried and is clamped so it never goes
        // below zero.
        Total = Math.Max(0, Total - 1);
        StatusMessage = "حذف شد؛ دفعه‌ی بعد دوباره ترجمه می‌شود.";
        Refresh();
    }
}
