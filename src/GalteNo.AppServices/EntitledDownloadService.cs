/*
 * Decides whether a download box can be handed to the current account. A box that needs no
 * purchase is returned as is, without asking the server. Otherwise the session's token is used to
 * fetch the account's current boxes for the content. A missing or expired session and a server
 * failure each map to their own outcome, with no box. On success the server box with the same
 * title is matched and passed to EntitlementLogic's decision table.
 */
using GalteNo.Api;
using GalteNo.Domain.Account;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// پیاده‌سازیِ لایه‌ی برنامه.
/// </summary>
/// <remarks>
/// تابعِ <see cref="EntitlementLogic.Decide"/> جدا است تا بدون HTTP هم قابل آزمون بماند.
/// </remarks>
internal sealed class EntitledDownloadService : IEntitledDownloadService
{
    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;

    public EntitledDownloadService(IAccountSessionService session, IPublicAccountApiClient api)
    {
        _session = session;
        _api = api;
    }

    public async Task<EntitlementResult> ResolveAsync(
        int contentId, DownloadBox box, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(box);

        // بخشِ رایگان: همان جعبه، بی‌پرسش از سرور.
        if (!box.IsPurchaseRequired)
        {
            // The original box object comes back unchanged; the message is empty because nothing
            // needs explaining.
            return new EntitlementResult(EntitlementOutcome.NotRequired, box, string.Empty);
        }

        AccountSession? session = _session.Current;
        if (session is null)
        {
            // With no session, the session service's state tells an expired sign-in apart from
            // never having signed in, so each gets its own outcome and message.
            return _session.State == Domain.Account.AccountState.Expired
                ? new EntitlementResult(EntitlementOutcome.SessionExpired, null, EntitlementLogic.ExpiredMessage)
                : new EntitlementResult(EntitlementOutcome.SignInRequired, null, EntitlementLogic.SignInMessage);
        }

        Common.Results.Result<IReadOnlyList<PublicContentBox>> boxes =
            await _api.GetContentBoxesAsync(contentId, session.Token, cancellationToken).ConfigureAwait(false);

        if (boxes.IsFailure)
        {
            if (boxes.Error.Code == "Account.Unauthorized")
            {
                // The refused token is reported to the session service before the expired outcome
                // is returned.
                await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                return new EntitlementResult(EntitlementOutcome.SessionExpired, null, EntitlementLogic.ExpiredMessage);
            }
            return new EntitlementResult(EntitlementOutcome.Unavailable, null, boxes.Error.Message);
        }

        // The box the user picked is only used for its title and fields. The links that are
        // granted always come from the freshly fetched server box.
        return EntitlementLogic.Decide(box, EntitlementLogic.Pick(boxes.Value, box.Title));
    }
}
