/*
 * Edits a game's atmosphere description and short brief, loading them from IGameAtmosphereService,
 * saving them on command or on a 30-second timer, and running an AI preparation that may ask the
 * player a question. LoadAsync is the single refresh path: it resets the saved baseline, the
 * editable text, the preparing flag, the pending question and the status line, and each command
 * that reaches the service reloads through it afterwards. IsDirty compares the trimmed edits with
 * that baseline. The service's Changed event is posted to the captured UI context, so background
 * completions reload the view. Dispose stops the timer and unsubscribes.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// View-model for the "لحن بازی" editor. Owns the editing state and exposes the AI
/// preparation.
/// </summary>
public sealed partial class GameAtmosphereViewModel : ObservableObject, IDisposable
{
    /// <summary>Autosave interval.</summary>
    public static readonly TimeSpan AutoSaveInterval = TimeSpan.FromSeconds(30);

    private readonly IGameAtmosphereService _service;
    private readonly int _contentId;
    private readonly Func<bool> _isThisGamesSession;
    /// <summary>
    /// Captured at construction, so it is null when the view-model is built off a UI thread, and
    /// service change notifications are then ignored.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private System.Windows.Threading.DispatcherTimer? _autoSave;

    public GameAtmosphereViewModel(IGameAtmosphereService service, int contentId,
        Func<bool> isThisGamesSession)
    {
        _service = service;
        _contentId = contentId;
        _isThisGamesSession = isThisGamesSession;
        // The service updates the saved record when generation finishes in the background.
        // Without reloading this window, the old in-memory Description/Brief can overwrite
        // that newly saved atmosphere.
        _service.Changed += OnServiceChanged;
    }

    /// <summary>
    /// Baseline for IsDirty: LoadAsync stores the service's values as returned, while FlushAsync
    /// stores the trimmed text it just sent.
    /// </summary>
    private string _savedDescription = string.Empty;
    private string _savedBrief = string.Empty;

    /// <summary>True when the text differs from what is saved.</summary>
    public bool IsDirty => !string.Equals(Description.Trim(), _savedDescription, StringComparison.Ordinal)
        || !string.Equals(Brief.Trim(), _savedBrief, StringComparison.Ordinal);

    public bool HasQuestion => Question.Length > 0;

    public bool CanPrepare => !IsPreparing;

    /// <summary>
    /// Counts trimmed characters, so a brief of "  abc  " shows 3 against the maximum, with digits
    /// grouped per the current culture.
    /// </summary>
    public string BriefCounter => $"{Brief.Trim().Length:N0} از {GameAtmosphere.MaxBriefLength:N0} نویسه";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _description = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty), nameof(BriefCounter))]
    private string _brief = string.Empty;

    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _message = string.Empty;

    /// <summary>A question the AI put to the player while preparing.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasQuestion))]
    private string _question = string.Empty;

    [ObservableProperty] private string _answer = string.Empty;

    /// <summary>
    /// True while an AI preparation is running for this game. Bound by the preparation button.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanPrepare))] private bool _isPreparing;

    public async Task LoadAsync()
    {
        var current = await _service.GetAsync(_contentId);
        _savedDescription = current?.Description ?? string.Empty;
        _savedBrief = current?.Brief ?? string.Empty;
        Description = _savedDescription;
        Brief = _savedBrief;
        // Read from the service rather than kept locally, so a preparation started before this
        // window opened still disables the button.
        IsPreparing = _service.IsPreparing(_contentId);
        Question = _service.PendingQuestionOf(_contentId) ?? string.Empty;
        Status = IsPreparing
            ? "در حال آماده\u200Cسازی با هوش مصنوعی… ترجمه منتظرش نمی\u200Cماند."
            : current is null ? "هنوز برای این بازی چیزی نوشته نشده است."
            : current.IsAuto ? "ساخته\u200Cشده با هوش مصنوعی · " + DateText(current.UpdatedUtc)
            : "نوشته\u200Cی شما · " + DateText(current.UpdatedUtc);
        // Raised explicitly because the baseline fields are not observable; when Description and
        // Brief already held the loaded values, their setters raise nothing.
        OnPropertyChanged(nameof(IsDirty));
    }

    private static readonly System.Globalization.PersianCalendar Calendar = new();

    /// <summary>
    /// Formats year/month/day from the Persian calendar in local time, zero-padded and with
    /// invariant digits.
    /// </summary>
    private static string DateText(DateTime utc)
    {
        var local = utc.ToLocalTime();
        return string.Create(CultureInfo.InvariantCulture,
            $"{Calendar.GetYear(local):0000}/{Calendar.GetMonth(local):00}/{Calendar.GetDayOfMonth(local):00}");
    }

    private void OnServiceChanged(object? sender, int contentId)
    {
        if (contentId != _contentId)
        {
            return;
        }

        // Queues the reload on the UI thread and discards the task, so the handler returns at
        // once.
        _ui?.Post(_ => _ = LoadAsync(), null);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        await _service.SaveAsync(_contentId, Description, Brief, _isThisGamesSession());
        // A non-empty description with a blank brief is saved but gets a warning, because only the
        // brief accompanies translations.
        Message = string.IsNullOrWhiteSpace(Brief) && !string.IsNullOrWhiteSpace(Description)
            ? "ذخیره شد؛ ولی خلاصه\u200Cی کوتاه خالی است و چیزی همراه ترجمه فرستاده نمی\u200Cشود."
            : "ذخیره شد. از ترجمه\u200Cی جمله\u200Cهای بعدی اعمال می\u200Cشود.";
        await LoadAsync();
    }

    // The flag is set synchronously, before the first await returns control.
    [RelayCommand]
    private async Task PrepareAsync()
    {
        Message = string.Empty;
        // Set before the await so CanPrepare turns false at once; it is cleared only when
        // LoadAsync reads the service's state afterwards.
        IsPreparing = true;
        await RunPrepareAsync(null);
    }

    [RelayCommand]
    private async Task AnswerQuestionAsync()
    {
        if (Answer.Trim().Length == 0)
        {
            Message = "اول پاسخ خود را بنویسید.";
            return;
        }

        Message = string.Empty;
        IsPreparing = true;
        await RunPrepareAsync(Answer.Trim());
        // Cleared only after the preparation finishes, so the answer stays visible while it runs.
        Answer = string.Empty;
    }

    private async Task RunPrepareAsync(string? playerNote)
    {
        var result = await _service.PrepareAsync(_contentId, _isThisGamesSession(), playerNote);
        // A failure keeps its own message instead of being flattened into a generic one.
        Message = result.IsSuccess
            ? "فضاسازی و لحن بازی ساخته شد. می\u200Cتوانید آن را بخوانید و اصلاح کنید." + CostNote(_service.LastCostOf(_contentId))
            : result.Error!.Message;
        await LoadAsync();
    }

    private static string CostNote(PreparationCost? cost)
    {
        // Appended only when Tokens is above zero; the dollar part is optional and shows up to
        // four decimals, so 0.01234 becomes 0.0123.
        return cost is { Tokens: > 0 }
            ? $" · مصرف این درخواست: {cost.Tokens:N0} توکن"
              + (cost.CostUsd is { } usd ? $" (حدود {usd:0.####} دلار)" : "")
            : string.Empty;
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        // Passes null for both texts; the reload then resets the editor and the baseline to
        // whatever the service keeps.
        await _service.SaveAsync(_contentId, null, null, _isThisGamesSession());
        Message = "پاک شد.";
        await LoadAsync();
    }

    /// <summary>
    /// Starts flushing pending edits to the store periodically while the editor is open.
    /// </summary>
    public void StartAutoSave()
    {
        // A second call keeps the existing timer instead of adding another Tick handler.
        if (_autoSave is not null)
        {
            return;
        }

        _autoSave = new System.Windows.Threading.DispatcherTimer { Interval = AutoSaveInterval };
        _autoSave.Tick += async (_, _) => await FlushAsync(automatic: true);
        _autoSave.Start();
    }

    /// <summary>Saves only when there is something to save.</summary>
    public async Task FlushAsync(bool automatic = false)
    {
        // Skips when nothing changed, while a preparation runs, so a generated result is not
        // overwritten by stale text, and when both fields are blank, so an autosave never clears
        // the record.
        if (!IsDirty || IsPreparing || (Description.Trim().Length == 0 && Brief.Trim().Length == 0))
        {
            return;
        }

        // Captured before the await so the baseline matches what was sent even if the user keeps
        // typing during the save.
        var description = Description;
        var brief = Brief;
        await _service.SaveAsync(_contentId, description, brief, _isThisGamesSession());
        _savedDescription = description.Trim();
        _savedBrief = brief.Trim();
        OnPropertyChanged(nameof(IsDirty));
        Message = (automatic ? "ذخیره\u200Cی خودکار · " : "ذخیره شد · ") + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public void Dispose()
    {
        // Stops periodic flushing; pending edits are not saved here, so callers that want them
        // kept call FlushAsync first.
        _autoSave?.Stop();
        _autoSave = null;
        _service.Changed -= OnServiceChanged;
    }
}
