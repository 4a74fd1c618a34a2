namespace GalteNo.Installation;

/// <summary>
/// The installer profiles the module registers as a singleton; nothing reads from it yet.
/// </summary>
public sealed class InstallerProfileRegistry
{
}
