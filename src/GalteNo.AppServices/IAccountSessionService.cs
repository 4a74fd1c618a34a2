using GalteNo.Common.Results;
using GalteNo.Domain.Account;

namespace GalteNo.AppServices;

/// <summary>
/// The signed-in site account, kept across starts.
/// </summary>
public interface IAccountSessionService
{
    /// <summary>Raised after the session or its state changed.</summary>
    event EventHandler? Changed;

    AccountState State { get; }

    /// <summary>The session while signed in and not expired, else null.</summary>
    AccountSession? Current { get; }

    /// <summary>The mobile number of the last sign-in, kept after sign-out to prefill the form.</summary>
    string? LastKnownMobile { get; }

    /// <summary>Loads the stored session; call once at start.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs in with a token the site issued.</summary>
    Task<Result<AccountSession>> SignInAsync(string token, CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>The site refused the token: the session becomes expired.</summary>
    Task MarkRejectedAsync(CancellationToken cancellationToken = default);
}
