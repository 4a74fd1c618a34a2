using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

/// <summary>
/// The in-process login flow. At most one login window is ever open; a second request
/// while one is open resolves false rather than stacking a second dialog.
/// </summary>
public sealed class AccountDialogService : IAccountDialogService
{
    private readonly IAccountSignInService _signIn;
    private readonly IAccountSessionService _session;
    private bool _open;

    public AccountDialogService(IAccountSignInService signIn, IAccountSessionService session)
    {
        _signIn = signIn;
        _session = session;
    }

    public Task<bool> ShowSignInAsync(string? reason = null)
    {
        // A request that arrives while this call is still running, for example from inside the
        // window, gets false.
        if (_open) { return Task.FromResult(false); }
        _open = true;
        // The finally clears the flag even if building or placing the window throws, so later
        // requests still work.
        try
        {
            var login = new LoginWindow(new LoginViewModel(_signIn, reason, _session.LastKnownMobile));
            ModalWindow.PlaceOver(login);
            // The returned task is already complete.
            return Task.FromResult(login.SignedIn);
        }
        finally { _open = false; }
    }
}
