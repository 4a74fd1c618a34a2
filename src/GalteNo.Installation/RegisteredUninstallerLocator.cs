using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using GalteNo.Common.Constants;

namespace GalteNo.Installation;

/// <summary>
/// <see cref="IRegisteredUninstallerLocator"/>: a single forward pass over the `Uninstall`
/// hives. It looks for an entry whose `InstallLocation` points exactly at the directory that
/// is about to be replaced. A hive or subkey that can't be read is skipped rather than
/// failing the whole lookup, so an unreadable entry simply doesn't match.
/// </summary>
internal sealed class RegisteredUninstallerLocator : IRegisteredUninstallerLocator
{
    /// <summary>
    /// Returns the first matching entry that can be classified. Otherwise it returns the key path
    /// of the first match that couldn't be, or null when nothing matched. Only HKLM is read.
    /// </summary>
    public RegisteredUninstallerLookup FindByInstallLocation(string installDirectory)
    {
        // Trailing separators are trimmed on both sides so "D:\Games\X\" and "D:\Games\X" compare
        // equal. The comparison below is case-insensitive.
        string normalizedTarget = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? loggingHostPath = null;

        foreach (var hivePath in UninstallRegistryRoots.Paths)
        {
            using var hiveKey = TryOpenSubKey(Registry.LocalMachine, hivePath);
            if (hiveKey is null)
            {
                continue;
            }

            foreach (var subKeyName in hiveKey.GetSubKeyNames())
            {
                using var subKey = TryOpenSubKey(hiveKey, subKeyName);
                // An unreadable subkey yields nulls here and is skipped by the next check.
                var installLocation = subKey?.GetValue("InstallLocation") as string;
                var uninstallString = subKey?.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(installLocation) || string.IsNullOrWhiteSpace(uninstallString))
                {
                    continue;
                }

                string normalizedEntry;
                try
                {
                    // InstallLocation is free text written by any installer. A value that isn't a
                    // valid path skips the entry instead of failing the whole lookup.
                    normalizedEntry = Path.GetFullPath(installLocation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    continue;
                }

                if (!string.Equals(normalizedEntry, normalizedTarget, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var displayName = subKey?.GetValue("DisplayName") as string ?? subKeyName;
                var classification = ClassifyUninstallString(subKeyName, uninstallString, displayName);
                if (classification is not null)
                {
                    return new RegisteredUninstallerLookup(classification, null);
                }

                // Some matching records have an uninstall command that can't be classified as safe
                // to run. The first of them is remembered and handed back to the caller.
                loggingHostPath ??= $"{hivePath}\\{subKeyName}";
            }
        }

        return new RegisteredUninstallerLookup(null, loggingHostPath);
    }

    /// <summary>
    /// Classifies a raw `UninstallString` value. An entry named like an MSI product GUID whose
    /// command mentions `msiexec` is an MSI uninstaller with that product code. Any other entry
    /// counts only when the command's EXE exists on disk and carries Inno Setup's signature in
    /// its version info. Everything else gives null.
    /// </summary>
    internal static RegisteredUninstaller? ClassifyUninstallString(string entryName, string uninstallString, string displayName)
    {
        // This tests shape only: braces at both ends. The key name, braces included, becomes the
        // product code.
        bool looksLikeMsiProductCode = entryName.StartsWith('{') && entryName.EndsWith('}');
        bool usesMsiexec = uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase);
        if (looksLikeMsiProductCode && usesMsiexec)
        {
            return new RegisteredUninstaller(RegisteredUninstallerKind.Msi, ExecutablePath: null, ProductCode: entryName, DisplayName: displayName);
        }

        var executablePath = ExtractExecutablePath(uninstallString);
        if (executablePath is null || !File.Exists(executablePath))
        {
            return null;
        }

        try
        {
            // The file can vanish after File.Exists, in which case GetVersionInfo throws
            // FileNotFoundException.
            var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
            return InnoSetupSignature.Matches(versionInfo)
                ? new RegisteredUninstaller(RegisteredUninstallerKind.InnoSetupStyleExecutable, executablePath, ProductCode: null, DisplayName: displayName)
                : null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or Win32Exception)
        {
            // Inconclusive, so don't guess.
            return null;
        }
    }

    /// <summary>
    /// Pulls the executable path out of a raw command. When the command starts with a
    /// double-quoted token (`"C:\...\unins000.exe" /SILENT /NORESTART`), that token is the path.
    /// Otherwise the path is everything before the first ` /` switch. Returns null when the
    /// result isn't an `.exe`.
    /// </summary>
    private static string? ExtractExecutablePath(string uninstallString)
    {
        var trimmed = uninstallString.Trim();
        string candidate;
        if (trimmed.StartsWith('"'))
        {
            int closingQuote = trimmed.IndexOf('"', 1);
            candidate = closingQuote > 0 ? trimmed.Substring(1, closingQuote - 1) : trimmed.Trim('"');
        }
        else
        {
            int firstSlashSwitch = trimmed.IndexOf(" /", StringComparison.Ordinal);
            candidate = firstSlashSwitch > 0 ? trimmed.Substring(0, firstSlashSwitch) : trimmed;
        }

        // A command whose arguments don't start with " /", such as "x.exe -u", fails this test and
        // yields null.
        return candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }

    private static RegistryKey? TryOpenSubKey(RegistryKey parent, string name)
    {
        try
        {
            // Opened read-only. Access denied counts as an unreadable key.
            return parent.OpenSubKey(name);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
