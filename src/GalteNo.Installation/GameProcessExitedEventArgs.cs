/*
 * Event data reporting that a game process exited, carrying the content id, process id and exit
 * code.
 */
namespace GalteNo.Installation;

public sealed class GameProcessExitedEventArgs : EventArgs
{
    public GameProcessExitedEventArgs(int contentId, int processId, int exitCode)
    {
        ContentId = contentId;
        ProcessId = processId;
        ExitCode = exitCode;
    }

    public int ContentId { get; }

    public int ProcessId { get; }

    public int ExitCode { get; }
}
