/*
 * Registered uninstaller kinds: Inno Setup-style executable or MSI.
 */
namespace GalteNo.Installation;

public enum RegisteredUninstallerKind
{
    InnoSetupStyleExecutable,
    Msi,
}
