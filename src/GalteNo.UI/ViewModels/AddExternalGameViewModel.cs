/*
 * Backs a dialog for adding a game from an executable file. BrowseExecutableAsync asks the service
 * for a preview and fills the path, working directory and warnings, and sets IsAcceptable from the
 * preview's error and duplicate checks. AddAsync sends the current fields as a request and raises
 * CloseRequested with true on success, while Cancel raises it with false. IsBusy is set during
 * both service calls and gates CanAdd.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Pick an executable → preview (title/dir/warnings) → add. Cover is a
/// browseable file and clearable.
/// </summary>
public sealed partial class AddExternalGameViewModel : ObservableObject
{
    private readonly IExternalGameService _games;
    private readonly IFilePickerService _picker;

    public AddExternalGameViewModel(IExternalGameService games, IFilePickerService picker)
    {
        _games = games;
        _picker = picker;
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasExecutable))]
    private string executablePath = string.Empty;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string workingDirectory = string.Empty;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasCover))]
    private string coverPath = string.Empty;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasWarnings))]
    private string warningText = string.Empty;

    [ObservableProperty]
    private string errorText = string.Empty;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIdle))][NotifyPropertyChangedFor(nameof(CanAdd))]
    private bool isBusy;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanAdd))]
    private bool isAcceptable;

    public bool HasExecutable => ExecutablePath.Length > 0;
    public bool HasCover => CoverPath.Length > 0;
    public bool HasWarnings => WarningText.Length > 0;
    public bool IsIdle => !IsBusy;
    public bool CanAdd => IsAcceptable && !IsBusy;

    /// <summary>
    /// true when added, false when cancelled.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [RelayCommand]
    private async Task BrowseExecutableAsync()
    {
        var path = _picker.PickFile("انتخاب فایل اجرایی بازی", "برنامه (*.exe)|*.exe");
        // A null path means the picker was dismissed, so the current state is left untouched.
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            var preview = await _games.PreviewAsync(path);
            // Path, directory and warnings are shown even when the preview then reports an error,
            // so the user sees what was inspected.
            ExecutablePath = preview.ExecutablePath;
            WorkingDirectory = preview.WorkingDirectory;
            WarningText = string.Join(Environment.NewLine, preview.Warnings);
            if (preview.Error is not null)
            {
                IsAcceptable = false;
                ErrorText = preview.Error;
                return;
            }
            if (preview.AlreadyAdded)
            {
                IsAcceptable = false;
                ErrorText = "این بازی قبلاً به لانچر اضافه شده است.";
                return;
            }

            // A suggested title only fills an empty box, so a title the user already typed
            // survives picking another executable.
            if (string.IsNullOrWhiteSpace(Title))
            {
                Title = preview.SuggestedTitle;
            }

            // Reached only when the preview has no error and the game is not already added; CanAdd
            // also needs IsBusy to be false.
            IsAcceptable = true;
        }
        finally
        {
            // Resets busy even when the early returns above are taken.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseCover()
    {
        var path = _picker.PickFile(
            "انتخاب کاور",
            "تصویر (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp");
        if (path is not null)
        {
            CoverPath = path;
        }
    }

    [RelayCommand]
    private void ClearCover() => CoverPath = string.Empty;

    [RelayCommand]
    private async Task AddAsync()
    {
        // Re-checked here because the command can be invoked regardless of any binding to CanAdd.
        if (!CanAdd)
        {
            return;
        }

        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            // Blank working directory or cover is passed as null rather than as an empty or
            // whitespace string.
            var result = await _games.AddAsync(new ExternalGameRequest(
                ExecutablePath, Title,
                string.IsNullOrWhiteSpace(WorkingDirectory) ? null : WorkingDirectory,
                string.IsNullOrWhiteSpace(CoverPath) ? null : CoverPath));
            // On failure the dialog stays open with the service's message shown.
            if (result.IsFailure)
            {
                ErrorText = result.Error!.Message;
                return;
            }

            CloseRequested?.Invoke(this, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
