/*
 * Backs a download-settings screen. LoadAsync copies the stored settings and folder list into
 * bindable text and flag properties. SaveAsync parses them back, persists the settings record and
 * then sets the primary folder. AddFolderAsync registers a folder and selects it. Errors go to
 * StatusMessage. SaveAsync rebuilds from the record read by the last LoadAsync, so loading should
 * come first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Domain.Settings;

namespace GalteNo.UI.ViewModels;

public sealed partial class GlobalDownloadSettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IDownloadFoldersService _folders;
    /// <summary>
    /// This is the baseline for SaveAsync's `with` copy. Settings this view does not edit are
    /// carried over from it, and they stay at the defaults if LoadAsync never ran.
    /// </summary>
    private AppSettings _loaded = AppSettings.Default;

    public GlobalDownloadSettingsViewModel(ISettingsService settingsService, IDownloadFoldersService folders)
    {
        _settingsService = settingsService;
        _folders = folders;
    }

    public ObservableCollection<string> Folders { get; } = new();

    [ObservableProperty]
    private string _downloadFolder = AppSettings.DefaultDownloadFolder;

    [ObservableProperty]
    private string _concurrentDownloadsText = "3";

    [ObservableProperty]
    private string _speedLimitKbpsText = "0";

    [ObservableProperty]
    private bool _autoInstallEnabled = true;

    [ObservableProperty]
    private bool _deleteArchivesAfterExtraction;

    [ObservableProperty]
    private string? _statusMessage;

    public async Task LoadAsync()
    {
        var settings = await _settingsService.GetAsync();
        _loaded = settings;

        // The list is cleared before refilling so that repeated loads do not duplicate entries.
        Folders.Clear();
        foreach (var folder in await _folders.GetAsync())
        {
            Folders.Add(folder.Path);
        }

        DownloadFolder = _loaded.DownloadFolder;
        ConcurrentDownloadsText = _loaded.ConcurrentDownloads.ToString(CultureInfo.InvariantCulture);
        SpeedLimitKbpsText = _loaded.SpeedLimitKbps.ToString(CultureInfo.InvariantCulture);
        AutoInstallEnabled = _loaded.AutoInstallEnabled;
        DeleteArchivesAfterExtraction = _loaded.DeleteArchivesAfterExtraction;
    }

    public async Task<bool> SaveAsync()
    {
        StatusMessage = null;

        // Parsing uses the invariant culture, so "3" passes while "3.5" or "" fails. A failure
        // sets StatusMessage and returns false before anything is saved.
        if (!int.TryParse(ConcurrentDownloadsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var concurrent))
        {
            StatusMessage = "تعداد دانلود هم‌زمان باید یک عدد صحیح باشد.";
            return false;
        }
        // A negative value such as "-1" is rejected, as is any non-integer.
        if (!int.TryParse(SpeedLimitKbpsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kbps) || kbps < 0)
        {
            StatusMessage = "محدودیت سرعت باید عدد صحیح و غیرمنفی باشد (۰ یعنی نامحدود).";
            return false;
        }

        var updated = _loaded with
        {
            ConcurrentDownloads = concurrent,
            SpeedLimitKbps = kbps,
            AutoInstallEnabled = AutoInstallEnabled,
            DeleteArchivesAfterExtraction = DeleteArchivesAfterExtraction,
        };

        var result = await _settingsService.SaveAsync(updated);
        if (result.IsFailure)
        {
            StatusMessage = result.Error.Message;
            return false;
        }

        // The folder choice is stored through the folder service, not in the settings record. If
        // this step fails, the settings saved above stay saved.
        var primaryResult = await _folders.SetPrimaryAsync(DownloadFolder);
        if (primaryResult.IsFailure)
        {
            StatusMessage = primaryResult.Error.Message;
            return false;
        }

        return true;
    }

    public async Task AddFolderAsync(string folder)
    {
        var result = await _folders.AddAsync(folder);
        // A failed add is ignored when the folder is already listed, comparing case-insensitively.
        // Adding "D:\Games" while "d:\games" is present still selects it without adding a
        // duplicate entry.
        if (result.IsFailure && !Folders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = result.Error.Message;
            return;
        }

        if (!Folders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
        {
            Folders.Add(folder);
        }

        DownloadFolder = folder;
    }
}
