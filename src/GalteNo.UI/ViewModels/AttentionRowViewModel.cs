/*
 * Wraps one AttentionEntry for display in the attention dialog. The constructor fixes the time
 * text once. Title, message and severity are read through from the entry, and the caller supplies
 * the action and dismiss commands.
 */
using System.Globalization;
using System.Windows.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One issue shown inside the attention dialog: what the user reads and the buttons that act on it.
/// </summary>
public sealed class AttentionRowViewModel
{
    public AttentionRowViewModel(AttentionEntry entry, string actionText, ICommand? action, ICommand dismiss)
    {
        Entry = entry;
        ActionText = actionText;
        Action = action;
        Dismiss = dismiss;
        // FirstSeenUtc is stored in UTC and shown in local time.
        DateTime local = entry.FirstSeenUtc.ToLocalTime();
        // The time is formatted with the invariant culture, for example "14:05", and its digits
        // are then passed through PersianFormat.Digits.
        WhenText = PersianFormat.ShortDate(local) + " — " + PersianFormat.Digits(local.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    public AttentionEntry Entry { get; }

    public string Title => Entry.Item.Title;

    public string Message => Entry.Item.Message;

    public string WhenText { get; }

    /// <summary>
    /// Treats Critical and any higher severity as critical.
    /// </summary>
    public bool IsCritical => Entry.Item.Severity >= AttentionSeverity.Critical;

    public bool IsWarning => Entry.Item.Severity == AttentionSeverity.Warning;

    public string ActionText { get; }

    public ICommand? Action { get; }

    public bool HasAction => Action is not null;

    public ICommand Dismiss { get; }
}
