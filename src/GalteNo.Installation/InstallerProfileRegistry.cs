namespace GalteNo.Installation;

/// <summary>
/// The installer profiles, registered by the installation module as a singleton; no service reads them.
/// </summary>
public sealed class InstallerProfileRegistry
{
}
