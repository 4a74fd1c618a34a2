namespace GalteNo.AppServices;

/// <summary>
/// Whether games are running, for the download schedule.
/// </summary>
public interface IGameActivity
{
    bool IsAnyGameRunning { get; }

    bool IsRunning(int contentId);
}
