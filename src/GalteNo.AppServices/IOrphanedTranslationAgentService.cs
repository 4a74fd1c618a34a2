namespace GalteNo.AppServices;

/// <summary>
/// Tracks a game's translation-agent subtree so that an app exit or a crash of the
/// launcher doesn't leave the translation agent hooking the game, and lets the next
/// startup wait for any leftover cleanup before recovery touches install state.
/// </summary>
public interface IOrphanedTranslationAgentService
{
    /// <summary>
    /// Starts tracking the agent subtree for the running game.
    /// </summary>
    void Begin();

    /// <summary>
    /// Awaited at startup before install recovery; returns after the timeout even if cleanup is
    /// still running.
    /// </summary>
    Task WaitForCleanupAsync(TimeSpan timeout);
}
