/*
 * Keeps the one in-memory account session in step with the repository. InitializeAsync loads the
 * stored session, SignInAsync decodes a bearer token through JwtClaimsReader and saves it, and
 * SignOutAsync and MarkRejectedAsync clear storage. State is not stored: Evaluate derives it on
 * each read from the session, the rejected flag and the current time, so a held session turns
 * Expired once its expiry passes, with no call needed. Every field is read and written under
 * _gate, while repository awaits run outside the lock. A token recorded by MarkRejectedAsync is
 * refused by later sign-ins.
 */
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The machine's account session. Holds at most one session, set at sign-in and cleared at
/// sign-out or when the backend rejects it.
///
/// Thread-safe. Every transition persists FIRST, then updates memory, then raises <see cref="Changed"/> — a subscriber
/// that re-reads sees the recorded state.
/// </summary>
internal sealed class AccountSessionService : IAccountSessionService
{
    private readonly IAccountSessionRepository _repository;
    private readonly TimeProvider _time;

    private readonly object _gate = new();
    private AccountSession? _session;
    /// <summary>
    /// Mobile number kept after the session is gone, so LastKnownMobile can still offer it after a
    /// rejection; only SignOutAsync clears it.
    /// </summary>
    private string? _lastMobile;
    /// <summary>
    /// Tells Evaluate whether a missing session means Expired (backend refused it) or SignedOut;
    /// set only by MarkRejectedAsync, cleared by initialize, sign-in and sign-out.
    /// </summary>
    private bool _rejected;
    /// <summary>
    /// Last token the backend refused; kept across sign-out and initialize, so the guard in
    /// SignInAsync still applies after them.
    /// </summary>
    private string? _rejectedToken;

    public AccountSessionService(IAccountSessionRepository repository, TimeProvider time)
    {
        _repository = repository;
        _time = time;
    }

    public event EventHandler? Changed;

    public AccountState State
    {
        get { lock (_gate) return Evaluate(); }
    }

    public AccountSession? Current
    {
        // An expired session is still held in _session but is hidden here, so callers only ever
        // get a session that Evaluate judges SignedIn.
        get { lock (_gate) return Evaluate() == AccountState.SignedIn ? _session : null; }
    }

    public string? LastKnownMobile
    {
        get { lock (_gate) return _session?.Mobile ?? _lastMobile; }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The load is awaited before taking the lock, because a lock cannot be held across an
        // await.
        AccountSession? loaded = await _repository.GetAsync(cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            _session = loaded;
            // A fresh load drops any earlier rejection, so an empty store reads as SignedOut
            // rather than Expired.
            _rejected = false;
        }

        RaiseChanged();
    }

    public async Task<Result<AccountSession>> SignInAsync(string token, CancellationToken cancellationToken = default)
    {
        var claims = JwtClaimsReader.TryRead(token);
        if (claims is null)
        {
            return Result.Failure<AccountSession>(new Error(
                "Account.TokenUnreadable", "پاسخ ورود معتبر نبود. دوباره تلاش کنید."));
        }

        // The trimmed token is what gets stored and compared, so a token with stray white space
        // matches its earlier copy.
        var session = new AccountSession(token.Trim(), claims.UserId, claims.Mobile, claims.ExpiresAtUtc);

        // A session the app observes as already expired is not saved — honouring it would only produce a 401.
        if (!session.IsValidAt(_time.GetUtcNow().UtcDateTime))
        {
            return Result.Failure<AccountSession>(new Error(
                "Account.TokenExpired", "نشست دریافت\u200Cشده منقضی است. دوباره وارد شوید."));
        }

        // A token the backend has already refused is never applied again. Sign-in is the only place the guard
        // lives; ordinary startup restore does not consult it.
        lock (_gate)
        {
            if (string.Equals(_rejectedToken, session.Token, StringComparison.Ordinal))
            {
                return Result.Failure<AccountSession>(new Error(
                    "Account.TokenRejected", "نشست قبلی پایان یافته است. دوباره وارد شوید."));
            }
        }

        // The session and flag are copied under the lock so the comparison below runs on a
        // consistent snapshot without holding it.
        AccountSession? existing;
        bool previouslyRejected;
        lock (_gate)
        {
            existing = _session;
            previouslyRejected = _rejected;
        }

        // An identical token returns the held session with no save and no Changed event.
        if (existing is not null && string.Equals(existing.Token, session.Token, StringComparison.Ordinal)
            && !previouslyRejected)
        {
            // The same token again — keep the recorded session rather than rewriting it.
            return Result.Success(existing);
        }

        // If SaveAsync throws, memory is untouched and no event is raised, so the old session
        // stays in effect.
        await _repository.SaveAsync(session, cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            _session = session;
            // A token with no mobile claim keeps the number learned earlier instead of erasing it.
            _lastMobile = session.Mobile ?? _lastMobile;
            _rejected = false;
        }

        RaiseChanged();
        return Result.Success(session);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Storage is cleared first; if ClearAsync throws, the in-memory session stays signed in.
        await _repository.ClearAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _session = null;
            _lastMobile = null;
            _rejected = false;
        }

        RaiseChanged();
    }

    public async Task MarkRejectedAsync(CancellationToken cancellationToken = default)
    {
        await _repository.ClearAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            // Mobile and token are read from _session before it is nulled; with no session held,
            // the earlier values are kept.
            _lastMobile = _session?.Mobile ?? _lastMobile;
            _rejectedToken = _session?.Token ?? _rejectedToken;
            _session = null;
            _rejected = true;
        }

        RaiseChanged();
    }

    /// <summary>Must be called under <c>_gate</c>.</summary>
    private AccountState Evaluate()
    {
        // After MarkRejectedAsync this yields Expired; after SignOutAsync it yields SignedOut.
        if (_session is null)
        {
            return _rejected ? AccountState.Expired : AccountState.SignedOut;
        }

        // A held session whose expiry is at or before now reads as Expired, even though it was
        // never rejected.
        return _session.IsValidAt(_time.GetUtcNow().UtcDateTime) ? AccountState.SignedIn : AccountState.Expired;
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread before the calling method returns.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Reads the values the host needs out of a bearer token, without verifying it.
///
/// This is not validation: the host reads only what it must act on — who the session is for, and when it ends — and
/// trusts the backend for everything else.
/// </summary>
internal static class JwtClaimsReader
{
    public static Claims? TryRead(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // A bearer token has three dot-separated parts; only the middle payload is decoded, and
        // the signature is ignored.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[1].Length == 0)
        {
            return null;
        }

        try
        {
            var payload = System.Text.Encoding.UTF8.GetString(DecodeBase64Url(parts[1]));
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // userId is accepted as a JSON number or a digit string; zero or negative values are
            // refused.
            if (!TryGetInt(root, "userId", out var userId) || userId <= 0)
            {
                return null;
            }

            // exp is seconds since the Unix epoch; for example 0 becomes 1970-01-01 00:00 UTC at
            // the conversion below.
            if (!TryGetLong(root, "exp", out var expSeconds))
            {
                return null;
            }

            string? mobile = null;
            if (root.TryGetProperty("mobile", out var mobileElement)
                && mobileElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                mobile = mobileElement.GetString();
            }

            // An exp outside the range DateTimeOffset supports throws ArgumentOutOfRangeException,
            // which the filter below turns into null.
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime;
            // An empty or white-space mobile claim is stored as null, the same as a missing one.
            return new Claims(userId, string.IsNullOrWhiteSpace(mobile) ? null : mobile, expiresAt);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
            or ArgumentOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    private static byte[] DecodeBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of four: a 22-character payload gets two '=' to reach 24,
        // and a 24-character one gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }

    private static bool TryGetInt(System.Text.Json.JsonElement root, string name, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out var element))
        {
            return false;
        }

        // NumberStyles.None refuses signs and white space, so "-5" or " 5" fails; a fractional or
        // oversized number fails TryGetInt32.
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => element.TryGetInt32(out value),
            System.Text.Json.JsonValueKind.String => int.TryParse(element.GetString(),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value),
            _ => false,
        };
    }

    private static bool TryGetLong(System.Text.Json.JsonElement root, string name, out long value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out var element))
        {
            return false;
        }

        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out value),
            System.Text.Json.JsonValueKind.String => long.TryParse(element.GetString(),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value),
            _ => false,
        };
    }

    internal sealed record Claims(int UserId, string? Mobile, DateTime ExpiresAtUtc);
}
