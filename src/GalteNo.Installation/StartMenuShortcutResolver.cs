using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;

namespace GalteNo.Installation;

/// <summary>
/// Reads and writes Windows shortcuts (<c>.lnk</c>) through the shell's own object model
/// (<c>IShellLinkW</c> + <c>IPersistFile</c>) rather than by parsing the binary format ourselves.
/// </summary>
internal static partial class StartMenuShortcutResolver
{
    /// <summary>
    /// Scans the current user's Start-Menu "Programs" tree (<c>%APPDATA%\Microsoft\Windows\Start Menu\Programs</c>, recursive) for shortcuts that resolve to an
    /// existing <c>.exe</c>, returning the shortcut's file name alongside its resolved target.
    /// </summary>
    /// <remarks>
    /// A per-machine shortcut lives under the common <c>Start Menu</c>, not this folder — deliberately out of scope. A shortcut whose target can no longer be read, or whose target
    /// has gone missing, is skipped silently rather than surfaced as an error.
    /// </remarks>
    public static IReadOnlyList<(string DisplayName, string ExePath)> FindShortcutTargets(ILogger logger)
    {
        // Programs is the per-user Start-menu folder; this resolves to an empty string when the
        // folder is unavailable.
        string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        List<(string, string)> results = [];

        if (string.IsNullOrEmpty(startMenu) || !Directory.Exists(startMenu))
        {
            return results;
        }

        IEnumerable<string> links;
        // Only the creation of the enumeration is guarded here; an error raised later, while the
        // files are being walked, is not caught.
        try
        {
            links = Directory.EnumerateFiles(startMenu, "*.lnk", SearchOption.AllDirectories);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return results;
        }

        foreach (string link in links)
        {
            string? target = TryResolveTarget(link, logger);
            // Only targets that end in .exe and still exist on disk are kept, so stale shortcuts
            // and document links drop out.
            if (target is null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
            {
                continue;
            }

            // The display name is the shortcut file's name without ".lnk", not the description
            // stored inside the shortcut.
            results.Add((Path.GetFileNameWithoutExtension(link), target));
        }

        return results;
    }

    /// <summary>
    /// Writes a shortcut at <paramref name="shortcutPath"/> pointing at <paramref name="targetPath"/>, with the given launch arguments, working directory and icon
    /// (icon index 0 of <paramref name="iconPath"/>). Returns a failed result rather than throwing on any COM or I/O error, so the caller can decide how much that matters.
    /// </summary>
    public static Result CreateShortcut(string shortcutPath, string targetPath, string arguments, string workingDirectory, string? iconPath, ILogger logger)
    {
        object? rawLink = null;
        try
        {
            // ShellLink is the shell's COM coclass, declared in another part of this partial
            // class; casting the object gives its IShellLinkW view.
            rawLink = new ShellLink();
            IShellLinkW link = (IShellLinkW)rawLink;

            link.SetPath(targetPath);
            if (!string.IsNullOrEmpty(arguments))
            {
                link.SetArguments(arguments);
            }
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                link.SetWorkingDirectory(workingDirectory);
            }
            if (!string.IsNullOrEmpty(iconPath))
            {
                // Only icon index 0 is ever used.
                link.SetIconLocation(iconPath, 0);
            }

            ((IPersistFile)link).Save(shortcutPath, true);
            return Result.Success();
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not create shortcut {ShortcutPath} -> {TargetPath} ({ExceptionType}).", shortcutPath, targetPath, ex.GetType().Name);
            return Result.Failure(new Error("Shortcut.CreateFailed", "ساخت میان\u200Cبر با خطا مواجه شد: " + ex.Message));
        }
        finally
        {
            if (rawLink is not null)
            {
                // The COM object is released on every path, including failure, so the shell object
                // does not wait for a finalizer.
                Marshal.ReleaseComObject(rawLink);
            }
        }
    }

    /// <summary>
    /// Reads back a shortcut's target path and launch arguments, or <c>null</c> when the file can't be read as a shell link (missing, not a real <c>.lnk</c>,
    /// or a COM error).
    /// </summary>
    internal static (string TargetPath, string Arguments)? TryReadLink(string lnkPath, ILogger logger)
    {
        object? rawLink = null;
        try
        {
            rawLink = new ShellLink();
            IShellLinkW link = (IShellLinkW)rawLink;
            ((IPersistFile)link).Load(lnkPath, 0);

            // 260 characters is the classic MAX_PATH; a longer target comes back cut short.
            StringBuilder target = new(260);
            // Passing a zero pointer skips the find-data output; flag 0 asks for the plain stored
            // path.
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);

            // Arguments can run longer than a path, so this buffer is larger.
            StringBuilder arguments = new(1024);
            link.GetArguments(arguments, arguments.Capacity);

            return (target.ToString(), arguments.ToString());
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or IOException)
        {
            logger.LogDebug(ex, "Could not read shortcut {LnkPath} ({ExceptionType}).", lnkPath, ex.GetType().Name);
            return null;
        }
        finally
        {
            if (rawLink is not null)
            {
                Marshal.ReleaseComObject(rawLink);
            }
        }
    }

    /// <summary>
    /// Returns null rather than an empty string when the shortcut stores no usable path, so callers
    /// make a single check.
    /// </summary>
    internal static string? TryResolveTarget(string lnkPath, ILogger logger)
    {
        object? rawLink = null;
        try
        {
            rawLink = new ShellLink();
            IShellLinkW link = (IShellLinkW)rawLink;
            ((IPersistFile)link).Load(lnkPath, 0);

            StringBuilder buffer = new(260);
            link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);

            string target = buffer.ToString();
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or IOException)
        {
            logger.LogDebug(ex, "Could not resolve shortcut target for {LnkPath} ({ExceptionType}).", lnkPath, ex.GetType().Name);
            return null;
        }
        finally
        {
            if (rawLink is not null)
            {
                Marshal.ReleaseComObject(rawLink);
            }
        }
    }

    /// <summary>
    /// The method order must match the native vtable exactly, because COM calls by slot position;
    /// reordering or removing any entry calls the wrong method.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
