/*
 * Drives the sidebar's account entry: it shows the sign-in state, a display name and an avatar
 * taken from the session and profile services. When signed in, activating the entry toggles a
 * menu; otherwise it opens the sign-in dialog. Change events from either service are moved onto
 * the UI thread and re-raise notifications for the derived properties. Signing out, or leaving the
 * signed-in state, closes the menu. The time the menu last closed is recorded, and a press within
 * 250 ms of that close does not reopen it.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Domain.Account;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

public sealed partial class SidebarProfileViewModel : ObservableObject
{
    private readonly IAccountSessionService _session;
    private readonly IAccountProfileService _profile;
    private readonly IAccountDialogService _dialogs;
    private readonly INavigationService _navigation;
    [ObservableProperty] private bool _isMenuOpen;
    private DateTime _menuClosedAtUtc = DateTime.MinValue;

    public SidebarProfileViewModel(IAccountSessionService session, IAccountProfileService profile,
        IAccountDialogService dialogs, INavigationService navigation)
    {
        _session = session;
        _profile = profile;
        _dialogs = dialogs;
        _navigation = navigation;
        // Either service may raise Changed off the UI thread, so Refresh is routed through OnUi
        // before any binding is notified.
        _session.Changed += (_, _) => OnUi(Refresh);
        _profile.Changed += (_, _) => OnUi(Refresh);
        // The refresh is started without awaiting; its result reaches the view through the
        // profile's Changed event.
        _ = _profile.RefreshAsync(CancellationToken.None);
    }

    public bool IsSignedIn => _session.State == AccountState.SignedIn;
    /// <summary>
    /// A signed-in user with no loaded profile gets a default name, an Expired session gets a
    /// sign-in-again label, and any other state gets the sign-in / sign-up label.
    /// </summary>
    public string DisplayName => IsSignedIn
        ? _profile.Current?.DisplayName ?? "کاربر سکانس"
        : _session.State == AccountState.Expired ? "ورود دوباره" : "ورود / ثبت‌نام";
    public string? AvatarUrl => IsSignedIn ? _profile.Current?.AvatarUrl : null;
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarUrl);

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (IsSignedIn)
        {
            // Closing is always allowed, but opening needs 250 ms since the last close; for
            // example, a menu closed at t followed by a press at t+100 ms stays closed.
            if (IsMenuOpen || DateTime.UtcNow - _menuClosedAtUtc >= TimeSpan.FromMilliseconds(250))
                IsMenuOpen = !IsMenuOpen;
        }
        else await _dialogs.ShowSignInAsync();
    }

    [RelayCommand]
    private void OpenPage(string? path)
    {
        IsMenuOpen = false;
        if (!string.IsNullOrWhiteSpace(path)) _navigation.NavigateToAccountPath(path);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        IsMenuOpen = false;
        await _session.SignOutAsync(CancellationToken.None);
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(AvatarUrl)); OnPropertyChanged(nameof(HasAvatar));
        // The menu is forced shut whenever the session is no longer signed in.
        if (!IsSignedIn) IsMenuOpen = false;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running Application, or when already on the dispatcher thread, the action runs
        // synchronously.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(action);
    }

    partial void OnIsMenuOpenChanged(bool value)
    {
        // Only a close records a timestamp; the MinValue start means the first open always passes
        // the 250 ms check.
        if (!value) _menuClosedAtUtc = DateTime.UtcNow;
    }
}
