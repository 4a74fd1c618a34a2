using GalteNo.Common.Results;
using GalteNo.Domain.Account;

namespace GalteNo.AppServices;

/// <summary>
/// Signs in to the site account with a one-time code sent by text message.
/// </summary>
public interface IAccountSignInService
{
    /// <summary>The number the last code was sent to.</summary>
    string? LastMobile { get; }

    int ResendSecondsRemaining { get; }

    Task<Result> RequestCodeAsync(string? rawMobile, CancellationToken cancellationToken = default);

    Task<Result<AccountSession>> VerifyCodeAsync(string? rawMobile, string? rawCode, CancellationToken cancellationToken = default);

    Task<Result<AccountSession>> SignInWithPasswordAsync(string? mobile, string? password, CancellationToken cancellationToken = default);
}
