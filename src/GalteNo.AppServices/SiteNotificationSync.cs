using System.Runtime.Versioning;
using GalteNo.Api;
using GalteNo.Domain.Account;
using GalteNo.Domain.Notifications;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Brings the website's notifications into the bell. They are a different kind of item
/// from the local updater's: not recomputed on every check, and read server-side as well
/// so the site's inbox and the client agree.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SiteNotificationSync : ISiteNotificationSync, IDisposable
{
    /// <summary>
    /// The prefix every such notification carries as its identity.
    /// </summary>
    public const string ExternalPrefix = "site:";

    private static readonly TimeSpan Every = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Only the newest thirty notifications are requested, so unread items beyond that page are
    /// never imported.
    /// </summary>
    private const int PageSize = 30;

    // At most this many new notifications of one poll show in the flyout; the older
    // ones land in the bell quietly.
    private const int LoudAtMost = 3;

    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private readonly INotificationCenter _center;
    private readonly ILogger<SiteNotificationSync> _logger;

    private bool _started;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();

    public SiteNotificationSync(
        IAccountSessionService session,
        IPublicAccountApiClient api,
        INotificationCenter center,
        ILogger<SiteNotificationSync> logger)
    {
        (_session, _api, _center, _logger) = (session, api, center, logger);
        // This is subscribed in the constructor rather than in `Start`, so reads in the bell are
        // forwarded even before polling starts.
        _center.MarkedRead += OnMarkedRead;
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // A session change polls at once instead of waiting up to two minutes. The gate drops it
        // if the timer's poll is already running.
        _session.Changed += (_, _) => _ = Task.Run(() => PollAsync(_stop.Token));

        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Every);
            try
            {
                await PollAsync(_stop.Token).ConfigureAwait(false);
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                {
                    await PollAsync(_stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public async Task PollAsync(CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return;
        }

        // A poll that is still running when the timer fires again, or that races the
        // one a session change starts, is simply skipped: two copies of the same pull
        // would both decide every notification is new.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var result = await _api.GetNotificationsAsync(account.Token, PageSize, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                // `Unauthorized` is the way the site says a token is no longer
                // accepted, so the session learns within one round trip.
                if (result.Error.Code == "Account.Unauthorized")
                {
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                }

                return;
            }

            Import(result.Value);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Could not check the website notifications");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Import(IReadOnlyList<SiteNotification> notifications)
    {
        // Identity is the prefixed site id held by the bell. An item removed from the bell but
        // still unread on the site comes back as new.
        var known = _center.Items
            .Where(n => n.ExternalId is not null && n.ExternalId.StartsWith(ExternalPrefix, StringComparison.Ordinal))
            .Select(n => n.ExternalId!)
            .ToHashSet();

        // Oldest first, so the items in the last `LoudAtMost` positions are the newest ones.
        var fresh = notifications
            .Where(n => !n.ReadAtUtc.HasValue && !known.Contains(ExternalPrefix + n.Id))
            .OrderBy(n => n.CreatedAtUtc)
            .ToList();

        // The first pass into an empty bell is a catch-up, not news: none of it
        // shows in the flyout.
        var catchUp = known.Count == 0;

        for (var i = 0; i < fresh.Count; i++)
        {
            var notification = fresh[i];
            // With five fresh items, those at positions 0 and 1 are quiet, and positions 2, 3 and
            // 4 show in the flyout.
            var quiet = catchUp || i < fresh.Count - LoudAtMost;

            // The detail is cut to 140 characters plus an ellipsis. The full body is passed on
            // only when a cut was made.
            var detail = notification.Body.Length > 140
                ? notification.Body[..140] + "…"
                : notification.Body;

            _center.Publish(new NotificationDraft(
                NotificationCategory.Account,
                NotificationSeverity.Info,
                notification.Title,
                detail,
                notification.Body.Length > 140 ? notification.Body : null,
                Target: notification.Type.Contains("Ticket", StringComparison.OrdinalIgnoreCase)
                    ? NotificationTarget.SupportTickets
                    : NotificationTarget.InstalledGames,
                ExternalId: ExternalPrefix + notification.Id,
                Quiet: quiet,
                CreatedAtUtc: notification.CreatedAtUtc));
        }
    }

    /// <summary>
    /// Reading in the bell is reading on the site: the same item then shows as read
    /// there. Sent per item, at most fifty at a time.
    /// </summary>
    private void OnMarkedRead(object? sender, IReadOnlyList<AppNotification> read)
    {
        var ids = read
            .Where(n => n.ExternalId is not null && n.ExternalId.StartsWith(ExternalPrefix, StringComparison.Ordinal))
            .Select(n => int.TryParse(n.ExternalId![ExternalPrefix.Length..], out var id) ? id : 0)
            .Where(id => id > 0)
            .ToList();

        // The session is checked when items are read, so reads made while signed out are dropped
        // rather than queued.
        if (ids.Count == 0 || _session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Items beyond the first fifty are never sent, and one failing request stops the
                // ones after it.
                foreach (var id in ids.Take(50))
                {
                    await _api.MarkNotificationReadAsync(account.Token, id, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "Could not mark a website notification read");
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }
}
