/*
 * Runs mobile sign-in, by one-time code or password, against the public account API and hands any
 * token it returns to the session service, whose SignInAsync result becomes the caller's result.
 * RequestCodeAsync normalises the mobile, refuses a repeat request for the same number within the
 * cooldown, and records the number and time only after the API reports success. VerifyCodeAsync
 * and SignInWithPasswordAsync check input locally first, then pass API failures through unchanged.
 * The lock guards only the two resend fields.
 */
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;

namespace GalteNo.AppServices;

/// <summary>
/// Mobile + OTP sign-in.
///
/// <para>Stateless apart from the resend clock. The backend creates, finds, links and authenticates the account; and
/// <see cref="IAccountSessionService"/> owns the session once sign-in succeeds, so the shell and every UI subscriber
/// agree about the result from one place.</para>
/// </summary>
internal sealed class AccountSignInService : IAccountSignInService
{
    /// <summary>
    /// Used both to block early resends and as the figure shown to the user.
    /// </summary>
    private const int OtpCooldownSeconds = 60;

    private readonly IPublicAccountApiClient _api;
    private readonly IAccountSessionService _session;
    private readonly TimeProvider _time;

    private readonly object _gate = new();
    /// <summary>
    /// Null until the first successful request, which makes ResendSecondsRemaining report 0.
    /// </summary>
    private DateTime? _lastRequestUtc;
    private string? _lastMobile;

    public AccountSignInService(IPublicAccountApiClient api, IAccountSessionService session, TimeProvider time)
    {
        _api = api;
        _session = session;
        _time = time;
    }

    public int ResendCooldownSeconds => OtpCooldownSeconds;

    public string? LastMobile
    {
        get { lock (_gate) return _lastMobile; }
    }

    public int ResendSecondsRemaining
    {
        get
        {
            lock (_gate)
            {
                // Not tied to a number: a request at 10:00:00 read at 10:00:20.4 gives a ceiling
                // of 21 elapsed seconds and 60 - 21 = 39.
                return SignInInput.ResendSecondsRemaining(_lastRequestUtc, _time.GetUtcNow().UtcDateTime,
                    OtpCooldownSeconds);
            }
        }
    }

    public async Task<Result> RequestCodeAsync(string? rawMobile, CancellationToken cancellationToken = default)
    {
        var mobile = SignInInput.NormalizeMobile(rawMobile);
        if (mobile is null)
        {
            return Result.Failure(new Error("Account.InvalidMobile",
                "شماره\u200Cی موبایل معتبر نیست. مثال: ۰۹۱۲۳۴۵۶۷۸۹"));
        }

        lock (_gate)
        {
            // A different mobile number is not throttled, and a failed request never starts the
            // clock, since the fields are updated only on success.
            if (string.Equals(_lastMobile, mobile, StringComparison.Ordinal)
                && SignInInput.ResendSecondsRemaining(_lastRequestUtc, _time.GetUtcNow().UtcDateTime, OtpCooldownSeconds) > 0)
            {
                return Result.Failure(new Error("Account.ResendTooSoon", "کد تازه فرستاده شده است؛ کمی صبر کنید."));
            }
        }

        var result = await _api.RequestOtpAsync(mobile, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            lock (_gate)
            {
                _lastMobile = mobile;
                _lastRequestUtc = _time.GetUtcNow().UtcDateTime;
            }
        }

        return result;
    }

    public async Task<Result<AccountSession>> VerifyCodeAsync(string? rawMobile, string? rawCode,
        CancellationToken cancellationToken = default)
    {
        var mobile = SignInInput.NormalizeMobile(rawMobile);
        if (mobile is null)
        {
            return Result.Failure<AccountSession>(new Error("Account.InvalidMobile",
                "شماره\u200Cی موبایل معتبر نیست."));
        }

        var code = SignInInput.NormalizeCode(rawCode);
        if (code is null)
        {
            return Result.Failure<AccountSession>(new Error("Account.InvalidCode", "کد باید ۶ رقم باشد."));
        }

        // On success the value is the bearer token that the session service reads and stores.
        var verified = await _api.VerifyOtpAsync(mobile, code, cancellationToken).ConfigureAwait(false);
        if (verified.IsFailure)
        {
            return Result.Failure<AccountSession>(verified.Error);
        }

        // The session service can still refuse the token as unreadable, already expired or
        // previously rejected.
        return await _session.SignInAsync(verified.Value, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<AccountSession>> SignInWithPasswordAsync(string? rawMobile, string? password,
        CancellationToken cancellationToken = default)
    {
        var mobile = SignInInput.NormalizeMobile(rawMobile);
        if (mobile is null)
        {
            return Result.Failure<AccountSession>(new Error("Account.InvalidMobile",
                "شماره\u200Cی موبایل معتبر نیست."));
        }

        // Only a blank password is refused; it is sent as typed, without trimming.
        if (string.IsNullOrWhiteSpace(password))
        {
            return Result.Failure<AccountSession>(new Error("Account.InvalidPassword", "رمز عبور را وارد کنید."));
        }

        var signedIn = await _api.SignInWithPasswordAsync(mobile, password, cancellationToken).ConfigureAwait(false);
        return signedIn.IsFailure
            ? Result.Failure<AccountSession>(signedIn.Error)
            : await _session.SignInAsync(signedIn.Value, cancellationToken).ConfigureAwait(false);
    }
}
