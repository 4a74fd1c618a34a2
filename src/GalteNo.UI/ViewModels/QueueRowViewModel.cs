using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One row of the download queue: the group's card, its place in the queue and whether it can
/// move. Active rows and the ends of the waiting part do not move past their end.
/// </summary>
public sealed class QueueRowViewModel(DownloadGroupCardViewModel card, QueueEntry entry, int rank, bool isFirstWaiting, bool isLastWaiting)
{
    public DownloadGroupCardViewModel Card { get; } = card;
    public QueueEntry Entry { get; } = entry;
    public string GroupKey => Entry.GroupKey;
    public int Rank { get; } = rank;
    public bool IsActive => Entry.IsActive;
    public bool CanMoveEarlier => !Entry.IsActive && !isFirstWaiting;
    public bool CanMoveLater => !Entry.IsActive && !isLastWaiting;
}
