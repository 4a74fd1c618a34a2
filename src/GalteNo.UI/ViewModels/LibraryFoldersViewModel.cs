using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The "libraries" list: every folder games are installed into, with its space and game count.
/// The user can add a folder, make one the default, or remove one.
/// </summary>
public sealed partial class LibraryFoldersViewModel(ILibraryFoldersService service) : ObservableObject
{
    public ObservableCollection<LibraryFolderInfo> Folders { get; } = new();

    /// <summary>Raised after another folder became the default.</summary>
    public event EventHandler? PrimaryChanged;

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>Reloads the folder list.</summary>
    public async Task InitializeAsync()
    {
        // The list is cleared and refilled, so every reload shows the service's current state.
        var folders = await service.GetAsync();
        Folders.Clear();
        foreach (var folder in folders)
        {
            Folders.Add(folder);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var dialog = new OpenFolderDialog { Title = "پوشه‌ی کتابخانه‌ی تازه" };
        // ShowDialog returns null or false when the dialog is cancelled or closed.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var result = await service.AddAsync(dialog.FolderName);
        Message = result.IsSuccess ? "کتابخانه اضافه شد. هنگام نصب می‌توانید آن را انتخاب کنید." : result.Error.Message;
        // Reloaded whether or not the add succeeded.
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task MakePrimaryAsync(LibraryFolderInfo? folder)
    {
        if (folder is null)
        {
            return;
        }

        var result = await service.SetPrimaryAsync(folder.Path);
        Message = result.IsSuccess ? "از این به بعد بازی‌ها به‌طور پیش‌فرض در این کتابخانه نصب می‌شوند." : result.Error.Message;
        await InitializeAsync();
        // Listeners hear of the change only on success, and after the list has been reloaded.
        if (result.IsSuccess)
        {
            PrimaryChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(LibraryFolderInfo? folder)
    {
        if (folder is null)
        {
            return;
        }

        var result = await service.RemoveAsync(folder.Path);
        // The message tells the user the folder and its games stay on disk.
        Message = result.IsSuccess ? "از فهرست برداشته شد؛ پوشه و بازی‌هایش روی دیسک سر جایشان هستند." : result.Error.Message;
        await InitializeAsync();
    }
}
