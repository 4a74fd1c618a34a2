using GalteNo.Api;
using GalteNo.Domain.Account;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Shows the stored profile at once, then replaces it with what the site returns and stores that
/// for the next start.
/// </summary>
internal sealed class AccountProfileService : IAccountProfileService
{
    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private readonly IAppConfigRepository _config;
    private AccountProfileInfo? _current;

    public AccountProfileService(IAccountSessionService session, IPublicAccountApiClient api, IAppConfigRepository config)
    {
        _session = session;
        _api = api;
        _config = config;
        _session.Changed += (_, _) => _ = RefreshAsync();
    }

    public event EventHandler? Changed;

    public AccountProfileInfo? Current => _current;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            Set(null);
            return;
        }

        var stored = await _config.GetLastProfileAsync(cancellationToken).ConfigureAwait(false);
        // The stored profile belongs to this account only when its user id matches.
        if (_current is null && stored.UserId == account.UserId && stored.Name is not null)
            Set(new AccountProfileInfo(stored.Name, stored.AvatarUrl ?? string.Empty, account.Mobile));

        var fetched = await _api.GetProfileAsync(account.Token, cancellationToken).ConfigureAwait(false);
        if (fetched.IsFailure)
        {
            if (fetched.Error.Code == "Account.Unauthorized")
                await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // A sign-out or another sign-in while the request was out leaves this answer stale.
        if (_session.Current != account) return;
        await _config.SetLastProfileAsync(fetched.Value.DisplayName, fetched.Value.AvatarUrl, account.UserId, cancellationToken)
            .ConfigureAwait(false);
        Set(fetched.Value);
    }

    private void Set(AccountProfileInfo? profile)
    {
        if (Equals(_current, profile)) return;
        _current = profile;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
