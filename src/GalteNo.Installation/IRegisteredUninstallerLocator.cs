namespace GalteNo.Installation;

/// <summary>
/// Finds the uninstaller a game registered in the Windows "Apps &amp; features" database when it
/// was installed.
/// </summary>
internal interface IRegisteredUninstallerLocator
{
    /// <summary>
    /// Matches on install location, so pass the same directory the game was installed to.
    /// </summary>
    RegisteredUninstallerLookup FindByInstallLocation(string installDirectory);
}
