using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The notification settings page: a switch per category, the toast's length and the delivery
/// options. Each change is saved at once.
/// </summary>
public sealed partial class NotificationSettingsViewModel : ObservableObject
{
    private readonly INotificationPreferences _preferences;
    /// <summary>
    /// True while Load copies stored values into the properties, so those property changes do not
    /// save.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _download;
    [ObservableProperty] private bool _install;
    [ObservableProperty] private bool _game;
    [ObservableProperty] private bool _system;
    [ObservableProperty] private bool _account;
    [ObservableProperty] private int _toastSeconds;
    [ObservableProperty] private bool _persistentErrors;
    [ObservableProperty] private bool _sound;
    [ObservableProperty] private bool _quietDuringGames;
    [ObservableProperty] private bool _windowsEnabled;

    public NotificationSettingsViewModel(INotificationPreferences preferences)
    {
        _preferences = preferences;
        Load();
        // Changes saved elsewhere are reflected on this page.
        _preferences.Changed += (_, _) => Load();
    }

    public int MinSeconds => NotificationPreferences.MinSeconds;
    public int MaxSeconds => NotificationPreferences.MaxSeconds;

    private void Load()
    {
        var current = _preferences.Current;
        _loading = true;
        Download = current.Download;
        Install = current.Install;
        Game = current.Game;
        System = current.System;
        Account = current.Account;
        ToastSeconds = current.ToastSeconds;
        PersistentErrors = current.PersistentErrors;
        Sound = current.Sound;
        QuietDuringGames = current.QuietDuringGames;
        WindowsEnabled = current.WindowsEnabled;
        _loading = false;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Without this guard each property set in Load would save a half-loaded mix of old and new
        // values.
        if (_loading)
        {
            return;
        }

        var preferences = new NotificationPreferences(Download, Install, Game, System, Account,
            Math.Clamp(ToastSeconds, MinSeconds, MaxSeconds), PersistentErrors, Sound, QuietDuringGames, WindowsEnabled);
        // Nothing is saved when the built preferences equal the current ones.
        if (preferences != _preferences.Current)
        {
            // The save is started without awaiting, so its result is not waited for here.
            _ = _preferences.SaveAsync(preferences);
        }
    }
}
