namespace GalteNo.AppServices;

/// <summary>
/// Progress snapshot for an in-flight game-data move: bytes copied so far
/// and the total number of bytes to copy.
/// </summary>
public sealed record MoveProgress(long CopiedBytes, long TotalBytes);

/// <summary>
/// Outcome of a successful move: <see cref="NewPath"/> is the new game-data
/// folder, and <see cref="OldFolderRemoved"/> tells whether the old folder
/// was deleted.
/// </summary>
public sealed record MoveOutcome(string NewPath, bool OldFolderRemoved);
