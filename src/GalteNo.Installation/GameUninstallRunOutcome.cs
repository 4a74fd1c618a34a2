/*
 * Result of trying a game's registered uninstaller: none found, or ran successfully.
 */
namespace GalteNo.Installation;

public enum GameUninstallRunOutcome
{
    NoRegisteredUninstallerFound,

    RanSuccessfully,
}
