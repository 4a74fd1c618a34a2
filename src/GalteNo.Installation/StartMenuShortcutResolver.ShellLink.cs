using System.Runtime.InteropServices;

namespace GalteNo.Installation;

internal static partial class StartMenuShortcutResolver
{
    /// <summary>
    /// The shell's shortcut coclass (CLSID_ShellLink); it is cast to IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private sealed class ShellLink
    {
    }
}
