/*
 * Backs a settings screen that loads stored application settings into editable, bindable fields
 * and writes a subset of them back on save. It also shows detected hardware and
 * runtime-prerequisite status, and runs an install of missing prerequisites. Child view models for
 * translation, appearance, libraries, notifications, storage, download folders and the about panel
 * are injected and exposed. Two of them raise events that re-read the install-folder fields from
 * the settings service. InitializeAsync must run before the fields hold stored values; until then
 * they keep their initializer defaults.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Settings;
using GalteNo.Installation;

namespace GalteNo.UI.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly IPrerequisiteDetectionService _prerequisiteDetectionService;

    public TranslationSettingsViewModel Translation { get; }

    public DownloadFoldersViewModel DownloadFolders { get; }
    public AppsStorageViewModel Storage { get; }
    public LibraryFoldersViewModel Libraries { get; }
    public AboutViewModel About { get; }
    public NotificationSettingsViewModel Notifications { get; }
    public AppearanceSettingsViewModel Lorvedex { get; }

    /// <summary>
    /// Each of the three prerequisite flags raises change notifications for the derived properties
    /// below, so bound controls update when detection or installation changes a flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissingPrerequisites))]
    [NotifyPropertyChangedFor(nameof(CanInstallMissingPrerequisites))]
    private bool _isVcRedistX86Installed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissingPrerequisites))]
    [NotifyPropertyChangedFor(nameof(CanInstallMissingPrerequisites))]
    private bool _isVcRedistX64Installed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissingPrerequisites))]
    [NotifyPropertyChangedFor(nameof(CanInstallMissingPrerequisites))]
    private bool _isDirectXRuntimeInstalled;

    /// <summary>
    /// Set for the duration of InstallMissingPrerequisitesAsync; while true,
    /// CanInstallMissingPrerequisites is false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallMissingPrerequisites))]
    private bool _isInstallingPrerequisites;

    [ObservableProperty]
    private string? _prerequisiteStatusMessage;

    /// <summary>
    /// True when any one of the three prerequisites is reported absent, e.g. x86 present, x64
    /// absent, DirectX present gives true.
    /// </summary>
    public bool HasMissingPrerequisites =>
        !IsVcRedistX86Installed || !IsVcRedistX64Installed || !IsDirectXRuntimeInstalled;

    /// <summary>
    /// Example: HasMissingPrerequisites true and IsInstallingPrerequisites false gives true; as
    /// soon as an install starts, it turns false.
    /// </summary>
    public bool CanInstallMissingPrerequisites => HasMissingPrerequisites && !IsInstallingPrerequisites;

    [ObservableProperty]
    private string _downloadFolder = AppSettings.DefaultDownloadFolder;

    /// <summary>
    /// Held as text and parsed only in SaveAsync with the invariant culture; a value that is not an
    /// integer stops the save and sets StatusMessage instead.
    /// </summary>
    [ObservableProperty]
    private string _concurrentDownloadsText = "3";

    [ObservableProperty]
    private string _speedLimitKbpsText = "0";

    [ObservableProperty]
    private bool _useCustomInstallFolder;

    /// <summary>
    /// With no custom install folder stored, this shows the download folder, and
    /// UseCustomInstallFolder is false.
    /// </summary>
    [ObservableProperty]
    private string _installFolder = string.Empty;

    [ObservableProperty]
    private bool _autoInstallEnabled = true;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _cpuModelText = string.Empty;

    [ObservableProperty]
    private string _gpuModelText = string.Empty;

    [ObservableProperty]
    private string _ramText = string.Empty;

    [ObservableProperty]
    private string _operatingSystemText = string.Empty;

    public SettingsViewModel(
        ISettingsService settingsService,
        IHardwareDetectionService hardwareDetectionService,
        IPrerequisiteDetectionService prerequisiteDetectionService,
        TranslationSettingsViewModel translation,
        AppearanceSettingsViewModel lorvedex,
        LibraryFoldersViewModel libraries,
        NotificationSettingsViewModel notifications,
        AboutViewModel about,
        AppsStorageViewModel storage,
        DownloadFoldersViewModel downloadFolders)
    {
        Storage = storage;
        DownloadFolders = downloadFolders;
        // After the storage view applies folders, the download and install fields are re-read from
        // the settings service.
        storage.FoldersApplied += async (_, _) =>
        {
            var settings = await _settingsService.GetAsync();
            DownloadFolder = settings.DownloadFolder;
            UseCustomInstallFolder = settings.InstallFolder is not null;
            InstallFolder = settings.InstallFolder ?? settings.DownloadFolder;
        };
        About = about;
        Notifications = notifications;
        Lorvedex = lorvedex;
        Libraries = libraries;
        _settingsService = settingsService;
        _hardwareDetectionService = hardwareDetectionService;
        _prerequisiteDetectionService = prerequisiteDetectionService;
        Translation = translation;
        // Unlike the storage handler, this refresh updates only the install-folder fields and
        // leaves DownloadFolder as it is.
        libraries.PrimaryChanged += async (_, _) =>
        {
            var refreshed = await _settingsService.GetAsync();
            UseCustomInstallFolder = refreshed.InstallFolder is not null;
            InstallFolder = refreshed.InstallFolder ?? refreshed.DownloadFolder;
        };
    }

    /// <summary>True while the updates space is open; the header's update badge opens it.</summary>
    [ObservableProperty]
    private bool _isUpdatesOpen;

    public void ShowUpdates() => IsUpdatesOpen = true;

    /// <summary>
    /// Child view models are initialized first, then stored values fill the fields, and last come
    /// system status and translation loading.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Lorvedex.InitializeAsync();
        await Libraries.InitializeAsync();
        // The task returned here is not awaited, so the lines below run without waiting for this
        // refresh to finish.
        Storage.RefreshAsync();
        await DownloadFolders.InitializeAsync();
        var settings = await _settingsService.GetAsync();
        DownloadFolder = settings.DownloadFolder;
        ConcurrentDownloadsText = settings.ConcurrentDownloads.ToString(CultureInfo.InvariantCulture);
        SpeedLimitKbpsText = settings.SpeedLimitKbps.ToString(CultureInfo.InvariantCulture);
        UseCustomInstallFolder = settings.InstallFolder is not null;
        // Falls back to the DownloadFolder value assigned two lines above, i.e. the stored
        // download folder.
        InstallFolder = settings.InstallFolder ?? DownloadFolder;
        AutoInstallEnabled = settings.AutoInstallEnabled;
        await LoadSystemStatusAsync();
        await Translation.LoadAsync();
    }

    /// <summary>
    /// Prerequisite status is read synchronously, then hardware detection runs asynchronously. A
    /// failed detection sets all four hardware texts to the same fallback string.
    /// </summary>
    private async Task LoadSystemStatusAsync()
    {
        var prerequisites = _prerequisiteDetectionService.GetStatus();
        IsVcRedistX86Installed = prerequisites.VcRedistX86Installed;
        IsVcRedistX64Installed = prerequisites.VcRedistX64Installed;
        IsDirectXRuntimeInstalled = prerequisites.DirectXRuntimeInstalled;

        var result = await _hardwareDetectionService.DetectAsync();
        if (result.IsSuccess)
        {
            var hw = result.Value;
            // Blank or whitespace-only values are replaced by a fixed fallback text rather than
            // shown empty.
            CpuModelText = string.IsNullOrWhiteSpace(hw.CpuModel) ? "نامشخص" : hw.CpuModel;
            GpuModelText = string.IsNullOrWhiteSpace(hw.GpuModel) ? "نامشخص" : hw.GpuModel;
            // The format 0.# keeps at most one decimal: 15.94 becomes 15.9 and 16.0 becomes 16.
            RamText = $"{hw.TotalRamGb:0.#} گیگابایت";
            OperatingSystemText = string.IsNullOrWhiteSpace(hw.OperatingSystemCaption) ? "نامشخص" : hw.OperatingSystemCaption;
        }
        else
        {
            CpuModelText = GpuModelText = RamText = OperatingSystemText = "قابل تشخیص نیست";
        }
    }

    [RelayCommand]
    private async Task InstallMissingPrerequisitesAsync()
    {
        PrerequisiteStatusMessage = null;
        IsInstallingPrerequisites = true;
        try
        {
            // Progress<T> posts each report to the synchronization context captured here, so the
            // status message is updated on the thread that started the command.
            var progress = new Progress<string>(message => PrerequisiteStatusMessage = message);
            var result = await _prerequisiteDetectionService.InstallMissingAsync(progress);
            PrerequisiteStatusMessage = result.IsSuccess
                ? "پیش‌نیازهای موردنیاز با موفقیت نصب شدند."
                : $"برخی پیش‌نیازها نصب نشدند: {result.Error.Message}";
            // Detection reruns after either outcome so the flags, and the install button state,
            // reflect what is now installed; the finally block clears the busy flag even if an
            // exception escapes.
            await LoadSystemStatusAsync();
        }
        finally
        {
            IsInstallingPrerequisites = false;
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // Opens at the current download folder when it exists on disk, otherwise at the default
        // download folder.
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(DownloadFolder) ? DownloadFolder : AppSettings.DefaultDownloadFolder,
            Title = "پوشه‌ی دانلود را انتخاب کنید"
        };
        if (dialog.ShowDialog() == true)
        {
            DownloadFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void BrowseInstallFolder()
    {
        // Opens at the install folder when it exists, otherwise at the download folder.
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(InstallFolder) ? InstallFolder : DownloadFolder,
            Title = "پوشه‌ی نصب را انتخاب کنید"
        };
        if (dialog.ShowDialog() == true)
        {
            InstallFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        StatusMessage = null;

        // Both text fields are validated before any service call, so one invalid entry returns
        // early without touching stored settings or IsBusy.
        if (!int.TryParse(ConcurrentDownloadsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var concurrent))
        {
            StatusMessage = "تعداد دانلود هم‌زمان باید یک عدد صحیح باشد.";
            return;
        }

        if (!int.TryParse(SpeedLimitKbpsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var speedLimit))
        {
            StatusMessage = "محدودیت سرعت باید یک عدد صحیح باشد.";
            return;
        }

        IsBusy = true;
        try
        {
            var current = await _settingsService.GetAsync();
            // The record copy keeps every stored value except the three listed. The DownloadFolder
            // and InstallFolder fields of this view model are not written by this save.
            var updated = current with
            {
                ConcurrentDownloads = concurrent,
                SpeedLimitKbps = speedLimit,
                AutoInstallEnabled = AutoInstallEnabled,
            };
            var result = await _settingsService.SaveAsync(updated);
            // The outcome is reported only through StatusMessage, either a success text or the
            // service's error message.
            StatusMessage = result.IsSuccess ? "تنظیمات با موفقیت ذخیره شد." : $"خطا: {result.Error.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
