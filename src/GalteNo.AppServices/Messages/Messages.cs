/*
 * Immutable records carrying sync-status, favorite, download, play-session and library-tab
 * changes; being records, two messages with equal fields compare equal.
 */
namespace GalteNo.AppServices.Messages;

public sealed record ContentSyncStatusChangedMessage(SyncStatus Status);

public sealed record FavoriteChangedMessage(int ContentId, bool IsFavorite);

public sealed record DownloadCompletedMessage(int ContentId, string ContentTitle);

public sealed record PlaySessionChangedMessage(int ContentId, bool IsRunning);

public sealed record LibraryTabChangedMessage(string Tab);
