/*
 * Opens the sign-in window with the account sign-in service, the caller's reason and the session's
 * last known mobile number. It reports whether sign-in succeeded as an already-completed task.
 */
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

public sealed class AccountDialogService : IAccountDialogService
{
    private readonly IAccountSignInService _signIn;
    private readonly IAccountSessionService _session;
    private bool _open;

    /// <summary>Session is read for the mobile hint only.</summary>
    public AccountDialogService(IAccountSignInService signIn, IAccountSessionService session)
    {
        _signIn = signIn;
        _session = session;
    }

    public Task<bool> ShowSignInAsync(string? reason = null)
    {
        // While a call is still inside this method, a second call returns false without opening
        // another window. The finally block clears the flag even if the window throws.
        if (_open)
        {
            return Task.FromResult(false);
        }

        _open = true;
        try
        {
            var dialog = new LoginWindow(new LoginViewModel(_signIn, reason, _session.LastKnownMobile));
            dialog.PlaceOver();
            return Task.FromResult(dialog.SignedIn);
        }
        finally
        {
            _open = false;
        }
    }
}
