/*
 * Keeps the appearance settings page's bound properties in step with the theme service, the
 * launcher preferences and the startup registration. The constructor shows the cached values at
 * once, and InitializeAsync then reloads them from the services. Both paths write the properties
 * under the _loading flag, so the generated change hooks do not save values that were just read.
 * When the user changes a property, its partial On...Changed hook saves it. Theme radios go to the
 * appearance service, sidebar, tray and start page are packed into one LauncherPreferences record,
 * and the startup toggle calls the registration directly.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Common;
using GalteNo.Domain.Appearance;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Drives the APPEARANCE group of Settings: dark/light/system theme, sidebar mode, close to tray,
/// start page and starting with Windows.
/// </summary>
public sealed partial class AppearanceSettingsViewModel : ObservableObject
{
    private readonly IAppearanceService _appearance;
    private readonly ILauncherPreferencesService _preferences;
    private readonly IStartupRegistration _startup;
    /// <summary>
    /// True while the view model writes properties itself; every save path checks it and returns
    /// early.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _isLightTheme;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private string _sidebarMode = "Hover";

    public IReadOnlyList<KeyValuePair<string, string>> SidebarModes { get; } =
    [
        new("Hover", "باز و بسته شدن با ماوس (پیش‌فرض)"),
        new("Pinned", "همیشه باز و سنجاق‌شده"),
        new("Collapsed", "همیشه جمع‌شده"),
    ];

    [ObservableProperty]
    private bool _closeToTray = true;

    [ObservableProperty]
    private string _startPage = "Home";

    [ObservableProperty]
    private string _startupMessage = string.Empty;

    public IReadOnlyList<KeyValuePair<string, string>> StartPages { get; } =
    [
        new("Home", "خانه (سایت)"),
        new("Dashboard", "پیشخوان"),
        new("InstalledGames", "کتابخانه"),
    ];

    [ObservableProperty]
    private bool _isSystemTheme = true;

    public IReadOnlyList<KeyValuePair<string, string>> ThemeChoices { get; } =
    [
        new("System", "مطابق سیستم"),
        new("Light", "روشن"),
        new("Dark", "تیره"),
    ];

    public AppearanceSettingsViewModel(
        IAppearanceService appearance,
        ILauncherPreferencesService preferences,
        IStartupRegistration startup)
    {
        _appearance = appearance;
        _preferences = preferences;
        _startup = startup;
        // Paint the saved theme right away so the radio selection matches the app (async reload follows).
        Show(appearance.Mode);
        // Uses the synchronously available Current preferences; InitializeAsync replaces them with
        // the loaded ones.
        ShowPreferences(preferences.Current);
    }

    public async Task InitializeAsync()
    {
        AppThemeMode mode = await _appearance.GetModeAsync();
        Show(mode);
        LauncherPreferences preferences = await _preferences.GetAsync();
        ShowPreferences(preferences);
    }

    private void ShowPreferences(LauncherPreferences preferences)
    {
        _loading = true;
        try
        {
            // Pinned wins over Collapsed: if both flags are true, the mode shown is "Pinned"; if
            // neither is, it is "Hover".
            SidebarMode = preferences.SidebarPinned ? "Pinned" : (preferences.SidebarCollapsed ? "Collapsed" : "Hover");
            CloseToTray = preferences.CloseToTray;
            StartPage = preferences.StartPage;
            // Comes from the startup registration, not from the saved preferences.
            StartWithWindows = _startup.IsEnabled;
        }
        finally
        {
            _loading = false;
        }
    }

    private void SavePreferences()
    {
        if (_loading)
        {
            return;
        }

        // The inverse of the mapping in ShowPreferences: "Hover" saves both sidebar flags as
        // false.
        LauncherPreferences next = new(
            SidebarMode == "Pinned",
            CloseToTray,
            StartPage,
            SidebarMode == "Collapsed");
        // Not awaited; SavePreferencesAsync catches its own failures, so nothing escapes into the
        // setter.
        _ = SavePreferencesAsync(next);
    }

    private async Task SavePreferencesAsync(LauncherPreferences preferences)
    {
        try
        {
            await _preferences.SaveAsync(preferences);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Preferences could not be saved: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>Theme key as stored: System, Light or Dark.</summary>
    public string ThemeKey
    {
        // Light is checked before Dark, and anything else reads as "System"; for example, three
        // false flags give "System".
        get => IsLightTheme ? "Light" : IsDarkTheme ? "Dark" : "System";
        set
        {
            IsSystemTheme = value == "System";
            IsLightTheme = value == "Light";
            IsDarkTheme = value == "Dark";
        }
    }

    private void Show(AppThemeMode mode)
    {
        _loading = true;
        try
        {
            IsSystemTheme = mode == AppThemeMode.System;
            IsLightTheme = mode == AppThemeMode.Light;
            IsDarkTheme = mode == AppThemeMode.Dark;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Each radio change fires a hook, but only the newly checked one passes isChecked, so one
    /// click saves once.
    /// </summary>
    private void OnChosen(bool isChecked, AppThemeMode mode)
    {
        if (_loading || !isChecked)
        {
            return;
        }

        _ = SaveAsync(mode);
    }

    private async Task SaveAsync(AppThemeMode mode)
    {
        try
        {
            await _appearance.SetModeAsync(mode);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Theme could not be saved: " + exception.GetType().Name + ": " + exception.Message);
            // Puts the radios back to the mode the service still holds, under _loading so no
            // second save starts.
            Show(_appearance.Mode);
        }
    }

    partial void OnSidebarModeChanged(string value) => SavePreferences();

    partial void OnCloseToTrayChanged(bool value) => SavePreferences();

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        StartupMessage = string.Empty;
        // SetEnabled reports failure by returning false; the toggle is then re-read under
        // _loading, so it snaps back without calling SetEnabled again.
        if (!_startup.SetEnabled(value))
        {
            StartupMessage = "ویندوز اجازه‌ی ثبت اجرای خودکار را نداد.";
            _loading = true;
            try
            {
                StartWithWindows = _startup.IsEnabled;
            }
            finally
            {
                _loading = false;
            }
        }
    }

    partial void OnStartPageChanged(string value) => SavePreferences();

    partial void OnIsSystemThemeChanged(bool value)
    {
        // ThemeKey is computed from the three flags, so its change has to be raised by hand.
        OnPropertyChanged(nameof(ThemeKey));
        OnChosen(value, AppThemeMode.System);
    }

    partial void OnIsLightThemeChanged(bool value)
    {
        OnPropertyChanged(nameof(ThemeKey));
        OnChosen(value, AppThemeMode.Light);
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        OnPropertyChanged(nameof(ThemeKey));
        OnChosen(value, AppThemeMode.Dark);
    }
}
