/*
 * Backs an appearance settings page with three radio-style theme flags, sidebar, start-page, tray,
 * big-picture and launch-at-startup options. The constructor fills the properties from the
 * services' synchronous current values, and InitializeAsync then refreshes them from the async
 * getters. Both paths go through Show and ShowPreferences, which set _loading so the generated
 * change hooks skip saving. User edits reach the partial On...Changed hooks: theme choices go to
 * the appearance service, the other options go to the preferences service as one copied record,
 * and the startup flag goes to the startup registration. Save failures are traced as warnings
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Domain.Appearance;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

public sealed partial class AppearanceSettingsViewModel : ObservableObject
{
    private readonly IAppearanceService _appearance;
    private readonly ILauncherPreferencesService _preferences;
    private readonly IStartupRegistration _startup;
    /// <summary>
    /// True while properties are being filled from stored values; each save path returns early
    /// while it is set, so loading never writes back.
    /// </summary>
    private bool _loading;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _isLightTheme;
    [ObservableProperty] private bool _isDarkTheme;
    [ObservableProperty] private string _sidebarMode = "Hover";
    /// <summary>
    /// Each pair is a key then its display label; SidebarMode holds the key.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> SidebarModes { get; } =
    [
        new("Hover", "باز و بسته شدن با ماوس (پیش‌فرض)"),
        new("Pinned", "همیشه باز و سنجاق‌شده"),
        new("Collapsed", "همیشه جمع‌شده")
    ];
    [ObservableProperty] private bool _closeToTray = true;
    [ObservableProperty] private string _startPage = "Home";
    [ObservableProperty] private string _startupMessage = string.Empty;
    [ObservableProperty] private string _bigPictureStart = "Off";

    public IReadOnlyList<KeyValuePair<string, string>> BigPictureStarts { get; } =
    [
        new("Off", "خاموش (پنجره‌ی معمولی)"),
        new("Always", "همیشه تمام‌صفحه شروع شود"),
        new("Remember", "همان‌طور که آخرین بار بسته شد")
    ];
    [ObservableProperty] private bool _bigPictureSounds = true;
    public IReadOnlyList<KeyValuePair<string, string>> StartPages { get; } =
    [
        new("Home", "خانه (سایت)"),
        new("Dashboard", "پیشخوان"),
        new("InstalledGames", "کتابخانه")
    ];

    public AppearanceSettingsViewModel(IAppearanceService appearance, ILauncherPreferencesService preferences, IStartupRegistration startup)
    {
        _appearance = appearance;
        _preferences = preferences;
        _startup = startup;
        Show(appearance.Mode);
        ShowPreferences(preferences.Current);
    }

    [ObservableProperty] private bool _isSystemTheme = true;
    public IReadOnlyList<KeyValuePair<string, string>> ThemeChoices { get; } =
    [
        new("System", "مطابق سیستم"),
        new("Light", "روشن"),
        new("Dark", "تیره")
    ];

    public async Task InitializeAsync()
    {
        var mode = await _appearance.GetModeAsync();
        Show(mode);
        var preferences = await _preferences.GetAsync();
        ShowPreferences(preferences);
    }

    private void ShowPreferences(LauncherPreferences preferences)
    {
        _loading = true;
        try
        {
            // If both stored flags are true the mode shows as Pinned; if neither is set it shows
            // as Hover.
            SidebarMode = preferences.SidebarPinned ? "Pinned" : preferences.SidebarCollapsed ? "Collapsed" : "Hover";
            CloseToTray = preferences.CloseToTray;
            StartPage = preferences.StartPage;
            BigPictureStart = preferences.BigPictureStart;
            BigPictureSounds = preferences.BigPictureSounds;
            // This value comes from the startup registration, not from the preferences record.
            StartWithWindows = _startup.IsEnabled;
        }
        finally { _loading = false; }
    }

    private void SavePreferences()
    {
        if (_loading) return;
        // The three-way mode is split back into the two stored flags, and Hover clears both.
        var sidebarPinned = SidebarMode == "Pinned";
        var sidebarCollapsed = SidebarMode == "Collapsed";
        // Copying from Current keeps fields this page doesn't edit; the save isn't awaited, and
        // SavePreferencesAsync handles its failures.
        _ = SavePreferencesAsync(_preferences.Current with
        {
            SidebarPinned = sidebarPinned,
            CloseToTray = CloseToTray,
            StartPage = StartPage,
            SidebarCollapsed = sidebarCollapsed,
            BigPictureStart = BigPictureStart,
            BigPictureSounds = BigPictureSounds
        });
    }

    private async Task SavePreferencesAsync(LauncherPreferences preferences)
    {
        try
        {
            await _preferences.SaveAsync(preferences);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Preferences could not be saved: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Light is checked before Dark, so the getter reports "System" when neither flag is set. The
    /// setter sets all three flags, so any unknown key clears them all, and the getter then reports
    /// "System".
    /// </summary>
    public string ThemeKey { get => IsLightTheme ? "Light" : IsDarkTheme ? "Dark" : "System"; set { IsSystemTheme = value == "System"; IsLightTheme = value == "Light"; IsDarkTheme = value == "Dark"; } }

    private void Show(AppThemeMode mode)
    {
        _loading = true;
        try { IsSystemTheme = mode == AppThemeMode.System; IsLightTheme = mode == AppThemeMode.Light; IsDarkTheme = mode == AppThemeMode.Dark; }
        finally { _loading = false; }
    }

    private void OnChosen(bool isChecked, AppThemeMode mode)
    {
        // A theme switch fires false for the old flag and true for the new one; only the true call
        // saves, so each switch saves once.
        if (_loading || !isChecked) return;
        _ = SaveAsync(mode);
    }

    private async Task SaveAsync(AppThemeMode mode)
    {
        try { await _appearance.SetModeAsync(mode); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Theme could not be saved: {ex.GetType().Name}: {ex.Message}");
            // Restores the flags to the service's mode under _loading, so the UI matches what was
            // really stored.
            Show(_appearance.Mode);
        }
    }

    partial void OnSidebarModeChanged(string value) => SavePreferences();

    partial void OnCloseToTrayChanged(bool value) => SavePreferences();

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading) return;
        StartupMessage = string.Empty;
        // On refusal the checkbox is set back to the registration's actual state under _loading,
        // so the revert doesn't call SetEnabled again.
        if (!_startup.SetEnabled(value))
        {
            StartupMessage = "ویندوز اجازه‌ی ثبت اجرای خودکار را نداد.";
            _loading = true;
            try { StartWithWindows = _startup.IsEnabled; }
            finally { _loading = false; }
        }
    }

    partial void OnStartPageChanged(string value) => SavePreferences();

    partial void OnBigPictureStartChanged(string value) => SavePreferences();

    partial void OnBigPictureSoundsChanged(bool value) => SavePreferences();

    /// <summary>
    /// ThemeKey is computed from the three flags, so each flag change also raises its notification.
    /// </summary>
    partial void OnIsSystemThemeChanged(bool value) { OnPropertyChanged(nameof(ThemeKey)); OnChosen(value, AppThemeMode.System); }
    partial void OnIsLightThemeChanged(bool value) { OnPropertyChanged(nameof(ThemeKey)); OnChosen(value, AppThemeMode.Light); }
    partial void OnIsDarkThemeChanged(bool value) { OnPropertyChanged(nameof(ThemeKey)); OnChosen(value, AppThemeMode.Dark); }
}
