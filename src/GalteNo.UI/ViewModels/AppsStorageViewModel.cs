using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Settings;

namespace GalteNo.UI.ViewModels;

/// <summary>One of the three Apps folders with its current size.</summary>
public sealed partial class AppsFolderRow : ObservableObject
{
    public AppsFolderRow(string title, string hint, string path)
    {
        Title = title;
        Hint = hint;
        Path = path;
    }

    public string Title { get; }

    public string Hint { get; }

    public string Path { get; }

    /// <summary>"در حال محاسبه…" until measured, "خالی" when empty.</summary>
    [ObservableProperty]
    private string _sizeText = "در حال محاسبه…";
}

/// <summary>
/// The "Applications" settings page: shows the Apps folders (Downloads/Common/Temp) with their sizes
/// and the drive's free space, and can switch the launcher's download and install folders onto them.
/// </summary>
public sealed partial class AppsStorageViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;

    [ObservableProperty]
    private string _driveText = string.Empty;

    [ObservableProperty]
    private double _usedPercent;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isInUse;

    public AppsStorageViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        Root = LorvedexAppsLayout.Root;
        Rows =
        [
            new AppsFolderRow("دانلودها", "باکس‌های در حال دانلود و دانلودشده", LorvedexAppsLayout.DownloadsFolder),
            new AppsFolderRow("بازی‌های نصب‌شده", "پوشه‌ی نصب پیش‌فرض (Common)", LorvedexAppsLayout.CommonFolder),
            new AppsFolderRow("فایل‌های موقت", "فضای استخراج هنگام نصب (Temp)", LorvedexAppsLayout.TempFolder),
        ];
    }

    public string Root { get; }

    public IReadOnlyList<AppsFolderRow> Rows { get; }

    /// <summary>Raised after the launcher was switched onto the Apps layout, so every page re-reads the new folders.</summary>
    public event System.EventHandler? FoldersApplied;

    [RelayCommand]
    private async Task UseFoldersAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, because Message, IsInUse
        // and the event handlers touch bound state.
        AppSettings settings = await _settingsService.GetAsync().ConfigureAwait(true);
        // No migration: already-installed games stay where they are, on their own drives.
        GalteNo.Common.Results.Result saved = await _settingsService
            .SaveAsync(settings with
            {
                DownloadFolder = LorvedexAppsLayout.DownloadsFolder,
                InstallFolder = LorvedexAppsLayout.CommonFolder,
            })
            .ConfigureAwait(true);
        Message = saved.IsSuccess
            ? "از این پس دانلودها در Downloads و نصب‌ها در Common ذخیره می‌شوند. بازی‌های قبلی همان‌جا که هستند می‌مانند."
            : "ذخیره نشد: " + saved.Error.Message;
        if (saved.IsSuccess)
        {
            IsInUse = true;
            // Raised only after a successful save, so listeners never reload folders that were not
            // stored.
            FoldersApplied?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>Measures every folder and the drive. Never blocks the UI: sizing runs on the thread pool.</summary>
    public async Task RefreshAsync()
    {
        // The folders are created first, so a fresh layout shows as empty rather than missing.
        LorvedexAppsLayout.EnsureCreated();
        AppSettings settings = await _settingsService.GetAsync().ConfigureAwait(true);
        // The comparison ignores case and a trailing separator, so "D:\Apps\Downloads\" matches
        // "D:\Apps\Downloads". A null install folder counts as empty and never matches.
        IsInUse =
            string.Equals(settings.DownloadFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), LorvedexAppsLayout.DownloadsFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals((settings.InstallFolder ?? string.Empty).TrimEnd(System.IO.Path.DirectorySeparatorChar), LorvedexAppsLayout.CommonFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), System.StringComparison.OrdinalIgnoreCase);
        try
        {
            System.IO.DriveInfo drive = new(System.IO.Path.GetPathRoot(Root)!);
            DriveText = $"آزاد: {PersianFormat.Bytes(drive.AvailableFreeSpace)} از {PersianFormat.Bytes(drive.TotalSize)} (درایو {drive.Name.TrimEnd('\\')})";
            // Example: a 500 GB drive with 125 GB free gives 75. The clamp keeps the value within
            // 0 to 100 for the progress bar.
            UsedPercent = System.Math.Clamp(((drive.TotalSize - drive.AvailableFreeSpace) * 100d) / drive.TotalSize, 0d, 100d);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            DriveText = "حجم درایو خوانده نشد.";
        }

        foreach (AppsFolderRow row in Rows)
        {
            // Folders are measured one after another off the UI thread, and each row updates as
            // soon as its own size is known.
            long? size = await Task.Run(() => SizeOf(row.Path)).ConfigureAwait(true);
            row.SizeText = size is null ? "هنوز ساخته نشده" : size.Value == 0 ? "خالی" : PersianFormat.Bytes(size.Value);
        }
    }

    [RelayCommand]
    private void OpenRoot() => Open(Root);

    [RelayCommand]
    private void OpenFolder(AppsFolderRow row)
    {
        // The command parameter comes from the view and may be null.
        if (row != null)
        {
            Open(row.Path);
        }
    }

    /// <summary>Creates the folder when missing, then opens it. Never blocks.</summary>
    private static void Open(string folder)
    {
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            // The path is quoted so explorer receives a folder containing spaces as a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>Recursive size of one folder in bytes. Null when it does not exist yet.</summary>
    private static long? SizeOf(string folder)
    {
        if (!System.IO.Directory.Exists(folder))
        {
            return null;
        }

        long total = 0;
        try
        {
            // The walk includes every subfolder; a large install can take noticeable time, which
            // is why callers run it on the thread pool.
            foreach (System.IO.FileInfo file in new System.IO.DirectoryInfo(folder).EnumerateFiles("*", System.IO.SearchOption.AllDirectories))
            {
                total += file.Length;
            }
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A folder appearing or vanishing mid-walk is expected during normal use.
        }

        return total;
    }
}
