/*
 * Installer types, numbered explicitly; the default value zero means Unknown.
 */
namespace GalteNo.Installation;

public enum InstallerFrameworkType
{
    Unknown = 0,
    GenericExe = 1,
    InnoSetup = 2,
    Nsis = 3,
    Msi = 4,
}
