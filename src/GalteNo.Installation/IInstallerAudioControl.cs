/*
 * Per-installer mute state and sound presence, keyed by extracted directory.
 */
namespace GalteNo.Installation;

public interface IInstallerAudioControl
{
    bool IsMuted(string extractedDirectory);

    void SetMuted(string extractedDirectory, bool muted);

    bool HasSound(string extractedDirectory);
}
