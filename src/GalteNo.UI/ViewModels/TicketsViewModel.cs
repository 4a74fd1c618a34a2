/*
 * Fills a list of ticket rows for the current session and uses Message as the status line. An
 * empty list, a missing session or an API failure each set an explanatory Message, and Message is
 * cleared once rows are shown. Each ticket's status key is kept alongside a localized label and a
 * Persian long date.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Api;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

/// <summary>یک خط تیکت.</summary>
public sealed record TicketLineViewModel(string Subject, string StatusText, string StatusKey,
    string WhenText);

public sealed partial class TicketsViewModel : ObservableObject
{
    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;

    public ObservableCollection<TicketLineViewModel> Tickets { get; } = [];
    [ObservableProperty] private string _message = "در حال دریافت…";

    public TicketsViewModel(IAccountSessionService session, IPublicAccountApiClient api)
    {
        _session = session; _api = api;
    }

    public async Task LoadAsync()
    {
        // The list is cleared first, so every early return leaves it empty.
        Tickets.Clear();
        var session = _session.Current;
        if (session is null) { Message = "برای دیدن تیکت‌ها وارد شوید."; return; }
        // Only the first 20 tickets are requested; nothing pages further.
        var result = await _api.GetTicketsAsync(session.Token, 20);
        if (result.IsFailure) { Message = result.Error.Message; return; }
        foreach (var t in result.Value)
        {
            // The last update time is preferred over the creation time and is converted to local
            // time before formatting.
            var when = (t.UpdatedAtUtc ?? t.CreatedAtUtc).ToLocalTime();
            Tickets.Add(new TicketLineViewModel(t.Subject, StatusText(t.Status), t.Status,
                PersianFormat.LongDate(when)));
        }

        Message = Tickets.Count == 0 ? "هنوز تیکتی نفرستاده‌اید." : string.Empty;
    }

    /// <summary>
    /// Any status string not matched here, including unexpected ones, shows the open label.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "InProgress" => "در حال بررسی",
        "AwaitingUser" => "منتظر پاسخ شما",
        "Resolved" => "حل‌شده",
        "Closed" => "بسته",
        _ => "باز",
    };
}
