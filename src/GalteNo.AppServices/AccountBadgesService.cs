using GalteNo.Api;
using GalteNo.Domain.Account;

namespace GalteNo.AppServices;

/// <summary>
/// Reads the account's unread-notification count from the site, and drops it to zero when the
/// session ends.
/// </summary>
internal sealed class AccountBadgesService : IAccountBadgesService
{
    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private int _unread;

    public AccountBadgesService(IAccountSessionService session, IPublicAccountApiClient api)
    {
        _session = session;
        _api = api;
        _session.Changed += (_, _) => _ = RefreshAsync();
    }

    public event EventHandler? Changed;

    public int UnreadNotifications => _unread;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var count = 0;
        if (_session.State == AccountState.SignedIn && _session.Current is { } account)
        {
            var result = await _api.GetUnreadNotificationsAsync(account.Token, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                // A token the site no longer accepts ends the session; any other failure keeps
                // the last count rather than flashing the badge away.
                if (result.Error.Code == "Account.Unauthorized")
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // A sign-out or another sign-in while the request was out leaves this count stale.
            if (_session.Current != account) return;
            count = result.Value;
        }

        if (Interlocked.Exchange(ref _unread, count) != count)
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
