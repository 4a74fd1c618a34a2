/*
 * Where a game's executable was found: folder, Start Menu, registry.
 */
namespace GalteNo.Installation;

public enum ExecutableDiscoverySource
{
    FolderScan,
    StartMenuShortcut,
    RegistryUninstallKey,
}
