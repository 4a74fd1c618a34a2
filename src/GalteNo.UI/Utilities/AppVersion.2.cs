using System.Reflection;

namespace GalteNo.UI.Utilities;

/// <summary>
/// This build's own version, read once from the assembly the compiler stamped it with.
/// </summary>
public static class AppVersion
{
    /// <summary>The plain form (<c>1.0.3</c>), stripped of the SDK's source-revision suffix (<c>1.0.3+rev.hash</c>).</summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        try
        {
            var assembly = typeof(AppVersion).Assembly;
            // Prefers the informational version and falls back to the three-part assembly version
            // when that attribute is absent.
            var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? assembly.GetName().Version?.ToString(3);
            return Clean(informational);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // A version read that throws must not stop startup, so an unreadable version reports
            // as 0.0.0.
            return "0.0.0";
        }
    }

    public static string Clean(string? informational)
    {
        if (string.IsNullOrWhiteSpace(informational))
        {
            return "0.0.0";
        }

        // Cuts at the first plus: "1.0.3+abc" gives "1.0.3", and a value with no plus is only
        // trimmed.
        var plus = informational.IndexOf('+', StringComparison.Ordinal);
        return (plus >= 0 ? informational[..plus] : informational).Trim();
    }
}
