using System.Reflection;

namespace GalteNo.UI.Utilities;

/// <summary>
/// The application version, read from the assembly's AssemblyInformationalVersion
/// attribute (or the assembly version as a fallback), with the "+metadata" suffix stripped.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Computed once when the class is first used, so it stays fixed for the process lifetime.
    /// </summary>
    public static string Current { get; } = Read();

    /// <summary>Cleans a raw AssemblyInformationalVersion string.</summary>
    public static string Clean(string informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) { return "0.0.0"; }
        var metadataAt = informational.IndexOf('+', StringComparison.Ordinal);
        // Everything from the first '+' on is dropped and the rest trimmed; "1.4.2+a1b2c3" becomes
        // "1.4.2".
        return (metadataAt >= 0 ? informational[..metadataAt] : informational).Trim();
    }

    private static string Read()
    {
        try
        {
            var assembly = typeof(AppVersion).Assembly;
            // Falls back to the assembly version as major.minor.build; if both are null, Clean
            // returns "0.0.0".
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                ?? assembly.GetName().Version?.ToString(3);
            return Clean(informational);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return "0.0.0";
        }
    }
}
