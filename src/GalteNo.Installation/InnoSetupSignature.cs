/*
 * Recognises an Inno Setup installer by a case-insensitive search for "Inno Setup" in the file's
 * version-info text fields.
 */
using System.Diagnostics;

namespace GalteNo.Installation;

internal static class InnoSetupSignature
{
    /// <summary>
    /// A match in any one of the four fields is enough; null or empty fields count as no match.
    /// </summary>
    public static bool Matches(FileVersionInfo info)
        => ContainsInnoSetup(info.CompanyName)
            || ContainsInnoSetup(info.ProductName)
            || ContainsInnoSetup(info.FileDescription)
            || ContainsInnoSetup(info.Comments);

    private static bool ContainsInnoSetup(string? field)
        => !string.IsNullOrEmpty(field)
            && field.Contains("Inno Setup", StringComparison.OrdinalIgnoreCase);
}
