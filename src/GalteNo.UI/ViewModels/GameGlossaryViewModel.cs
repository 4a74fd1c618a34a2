using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One game's glossary: the names and terms the translator pins, each editable, plus terms the
/// player adds. Edits are saved every 30 seconds and when the window closes; the glossary can be
/// exported to and imported from a file.
/// </summary>
public sealed partial class GameGlossaryViewModel : ObservableObject, IDisposable
{
    private readonly IGameGlossaryService _service;
    private readonly string _title;
    private System.Windows.Threading.DispatcherTimer? _autoSave;
    private bool _saving;

    public GameGlossaryViewModel(IGameGlossaryService service, int contentId, string title)
    {
        _service = service;
        ContentId = contentId;
        _title = title;
        // New terms default to the first choice, Name.
        _newKind = KindChoices[0];
    }

    public int ContentId { get; }

    public ObservableCollection<GlossaryRowViewModel> Rows { get; } = [];

    public IReadOnlyList<GlossaryKindChoice> KindChoices { get; } =
    [
        new(GlossaryKind.Name, "نام"),
        new(GlossaryKind.Interface, "رابط"),
        new(GlossaryKind.Custom, "دلخواه"),
    ];

    [ObservableProperty] private string _newTerm = string.Empty;
    [ObservableProperty] private string _newTranslation = string.Empty;
    [ObservableProperty] private GlossaryKindChoice _newKind;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isEmpty;

    public async Task LoadAsync()
    {
        var entries = await _service.ListAsync(ContentId);
        Rows.Clear();
        foreach (var entry in entries)
        {
            Rows.Add(new GlossaryRowViewModel(entry));
        }
        IsEmpty = Rows.Count == 0;
    }

    public void StartAutoSave()
    {
        // Calling this again does not start a second timer.
        if (_autoSave is not null) return;
        _autoSave = new System.Windows.Threading.DispatcherTimer { Interval = TranslationMemoryViewModel.AutoSaveInterval };
        // A tick during a flush returns at once because of the _saving guard.
        _autoSave.Tick += async (_, _) => await FlushAsync(automatic: true);
        _autoSave.Start();
    }

    public void Dispose()
    {
        // Stops the timer only; pending edits are not saved here.
        _autoSave?.Stop();
        _autoSave = null;
    }

    /// <summary>Saves every edited row; a row that fails stays edited for the next flush.</summary>
    public async Task FlushAsync(bool automatic)
    {
        // While another flush runs, this call returns at once, so awaiting it does not guarantee
        // every edited row is saved.
        if (_saving) return;
        // Snapshot of the edited rows, so rows edited during the save wait for the next flush.
        var dirty = Rows.Where(r => r.IsDirty).ToList();
        if (dirty.Count == 0) return;
        _saving = true;
        try
        {
            var saved = 0;
            foreach (var row in dirty)
            {
                if (await SaveAsync(row)) saved++;
            }
            // The status changes only when something was saved; when every row failed, the last
            // error stays shown. Three rows on an automatic save show the auto-save label, 3 and
            // the time.
            if (saved > 0) StatusMessage = $"{(automatic ? "ذخیره‌ی خودکار: " : "ذخیره شد: ")}{saved:N0} واژه · {DateTime.Now:HH:mm:ss}";
        }
        finally { _saving = false; }
    }

    private async Task<bool> SaveAsync(GlossaryRowViewModel row)
    {
        // Only the translation is trimmed, and the trimmed text is what the row records as saved;
        // the term is saved as is.
        var translation = row.Translation.Trim();
        var result = await _service.SaveAsync(ContentId, row.Term, translation, row.Kind);
        // On failure the row stays dirty and is retried on the next flush.
        if (result.IsFailure) { StatusMessage = result.Error.Message; return false; }
        row.MarkSaved(translation);
        return true;
    }

    [RelayCommand]
    private async Task SaveRowAsync(GlossaryRowViewModel? row)
    {
        if (row is null || !row.IsDirty) return;
        if (await SaveAsync(row)) StatusMessage = "واژه ذخیره شد.";
    }

    [RelayCommand]
    private async Task DeleteRowAsync(GlossaryRowViewModel? row)
    {
        if (row is null) return;
        await _service.DeleteAsync(ContentId, row.Term);
        Rows.Remove(row);
        IsEmpty = Rows.Count == 0;
    }

    [RelayCommand]
    private async Task ApproveAllAsync()
    {
        await _service.ApproveAllAsync(ContentId);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Both the term and its translation must be non-blank.
        if (string.IsNullOrWhiteSpace(NewTerm) || string.IsNullOrWhiteSpace(NewTranslation)) return;
        var result = await _service.SaveAsync(ContentId, NewTerm.Trim(), NewTranslation.Trim(), NewKind.Kind);
        if (result.IsFailure) { StatusMessage = result.Error.Message; return; }
        NewTerm = string.Empty;
        NewTranslation = string.Empty;
        // The list is reloaded from the service, not appended locally.
        await LoadAsync();
    }

    public async Task ExportToAsync(string path)
    {
        // Unsaved edits are flushed first so the exported file includes them.
        await FlushAsync(false);
        await File.WriteAllTextAsync(path, await _service.ExportAsync(ContentId, _title));
        StatusMessage = "واژه‌نامه ذخیره شد.";
    }

    public async Task ImportFromAsync(string path)
    {
        var result = await _service.ImportFileAsync(ContentId, await File.ReadAllTextAsync(path));
        StatusMessage = result.IsSuccess
            ? $"{result.Value.Added:N0} واژه‌ی تازه، {result.Value.Updated:N0} واژه‌ی به‌روز شده."
            : result.Error.Message;
        // Reloaded even when the import failed.
        await LoadAsync();
    }
}
