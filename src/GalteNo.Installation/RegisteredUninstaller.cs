namespace GalteNo.Installation;

/// <summary>
/// An uninstaller a game registered: an Inno-style executable, or an MSI product code.
/// </summary>
internal sealed record RegisteredUninstaller(
    RegisteredUninstallerKind Kind,
    string? ExecutablePath,
    string? ProductCode,
    string DisplayName);

/// <summary>
/// The classified uninstaller, if any; otherwise the key path (<c>hive\subkey</c> under HKLM) of
/// the first matching record whose uninstall command could not be classified.
/// </summary>
internal sealed record RegisteredUninstallerLookup(
    RegisteredUninstaller? Uninstaller,
    string? UnclassifiedKeyPath);
