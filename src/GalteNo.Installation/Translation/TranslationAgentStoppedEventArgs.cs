using GalteNo.Domain.Translation;

namespace GalteNo.Installation.Translation;

/// <summary>
/// Why the live translation engine session ended, and the exit code that came with it.
/// </summary>
public sealed class TranslationAgentStoppedEventArgs : EventArgs
{
    public TranslationAgentStoppedEventArgs(TranslationAgentStopReason reason, int exitCode)
    {
        Reason = reason;
        ExitCode = exitCode;
    }

    public TranslationAgentStopReason Reason { get; }

    public int ExitCode { get; }

    /// <summary>
    /// Whether the stop reason is one after which the session may be started again.
    /// </summary>
    public bool IsRetryable => Reason is TranslationAgentStopReason.EnginePowerSwitched or TranslationAgentStopReason.DllReloadedIntoLiveClient;
}
