namespace GalteNo.AppServices;

/// <summary>
/// Overlay session lifecycle. <see cref="Active"/> means the agent connected and the
/// session is live.
/// </summary>
public enum TranslationSessionStatus
{
    /// <summary>
    /// No session; ActiveContentId is null.
    /// </summary>
    Idle,
    Preparing,
    LaunchingGame,
    /// <summary>
    /// Game started; waiting for the agent to connect.
    /// </summary>
    WaitingForPlayer,
    Active,
    /// <summary>
    /// The session ended with an error; StartAsync can begin a new one.
    /// </summary>
    Failed,
}
