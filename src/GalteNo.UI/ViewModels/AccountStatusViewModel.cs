/*
 * Shows the account card, deriving its title, subtitle, sign-in button text and visibility from
 * the session state. The constructor subscribes to the session's Changed event. Each change raises
 * notifications for all five derived properties on the UI thread. Sign-in opens the dialog
 * service, and sign-out goes to the session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.UI.Services;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Account;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The account card — signed-in phone, an expired session, or the not-signed-in
/// offer — with the sign-in / sign-out / sign-in-again actions next to it.
/// </summary>
public sealed partial class AccountStatusViewModel : ObservableObject
{
    private readonly IAccountSessionService _session;
    private readonly IAccountDialogService _dialogs;

    public AccountStatusViewModel(IAccountSessionService session, IAccountDialogService dialogs)
    {
        _session = session;
        _dialogs = dialogs;
        // Changed may fire off the UI thread, so Refresh goes through RunOnUi.
        _session.Changed += (_, _) => RunOnUi(Refresh);
    }

    public string Title => _session.State switch
    {
        AccountState.SignedIn => "وارد حساب خود هستید",
        AccountState.Expired => "نشست شما پایان یافته است",
        _ => "وارد حساب سکانس شوید",
    };

    /// <summary>
    /// Any state other than SignedIn or Expired gets the not-signed-in text. A signed-in session
    /// with no mobile number drops the phone prefix.
    /// </summary>
    public string Subtitle => _session.State switch
    {
        AccountState.SignedIn => _session.Current?.Mobile is { } mobile
            ? "شماره‌ی " + PersianFormat.Digits(mobile) + " · دانلود بخش‌های خریداری‌شده از همین برنامه ممکن است."
            : "دانلود بخش‌های خریداری‌شده از همین برنامه ممکن است.",
        AccountState.Expired => "برای ادامه دوباره وارد شوید؛ تا آن موقع فقط صفحه‌ی «خانه» در دسترس است.",
        _ => "برای استفاده از لانچر وارد شوید یا ثبت‌نام کنید؛ بدون ورود فقط صفحه‌ی «خانه» در دسترس است.",
    };

    public bool IsSignedIn => _session.State == AccountState.SignedIn;
    public bool ShowSignIn => !IsSignedIn;

    public string SignInText => _session.State == AccountState.Expired ? "ورود دوباره" : "ورود / ثبت‌نام";

    [RelayCommand]
    private async Task SignInAsync()
    {
        await _dialogs.ShowSignInAsync();
    }

    [RelayCommand]
    private async Task SignOutAsync() => await _session.SignOutAsync();

    /// <summary>
    /// Every property derived from the session state must be listed here, or its binding keeps
    /// stale text after a change.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(ShowSignIn));
        OnPropertyChanged(nameof(SignInText));
    }

    /// <summary>
    /// With no application dispatcher, or when already on its thread, the action runs inline;
    /// otherwise it is queued without waiting.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _ = dispatcher.InvokeAsync(action);
        }
    }
}
