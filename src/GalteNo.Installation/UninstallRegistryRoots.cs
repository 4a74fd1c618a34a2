namespace GalteNo.Installation;

/// <summary>
/// The native and 32-on-64-bit hives every per-game uninstall record lives under, shared so every lookup agrees about which keys exist.
/// </summary>
internal static class UninstallRegistryRoots
{
    /// <summary>
    /// Both hives are listed because a 32-bit installer on 64-bit Windows writes its record under
    /// WOW6432Node.
    /// </summary>
    public static readonly string[] Paths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];
}
