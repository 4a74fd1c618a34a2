/*
 * Checks an executable the user picked before it is added as an external game, suggests a title
 * for it and decides where cover images belong. Validate refuses blank, relative or non-.exe
 * paths, a fixed list of Windows tool file names and anything under the Windows folder. A network
 * path passes with a warning instead. A refusal carries a reason and no warnings, and an accepted
 * check has a null error. Titles and covers share the 120-character limit and the allowed image
 * extensions defined here.
 */
namespace GalteNo.AppServices;

/// <summary>
/// چک و پیشنهادِ افزودنِ بازی از بیرون.
/// </summary>
public static class ExternalGameLogic
{
    public const int MaxTitleLength = 120;
    /// <summary>
    /// 5_242_880 bytes is 5 × 1024 × 1024, the five-megabyte limit named in the cover size message.
    /// </summary>
    public const long MaxCoverBytes = 5_242_880;
    private static readonly string[] CoverExtensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp"];

    /// <summary>
    /// ابزارها/مسیرهای واضحِ ویندوز.
    /// </summary>
    /// <remarks>
    /// «بازی نیست» را کسی ثابت نمی‌کند؛ پس این مشتِ واضح است نه فیلتر امنیتی.
    /// </remarks>
    private static readonly HashSet<string> BlockedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        "regsvr32.exe", "rundll32.exe", "msiexec.exe", "explorer.exe", "reg.exe", "sc.exe",
        "taskkill.exe", "wmic.exe", "certutil.exe", "bitsadmin.exe", "schtasks.exe",
        "net.exe", "net1.exe", "bash.exe", "wsl.exe", "conhost.exe", "taskmgr.exe",
        "regedit.exe", "mmc.exe",
    };

    /// <summary>
    /// پوشه‌ی کاورهای خودِ برنامه.
    /// </summary>
    public static string DefaultCoverFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalteNo", "ExternalCovers");

    public static ExternalExecutableCheck Validate(string? path, string? windowsFolder)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Refuse("فایل اجرایی انتخاب نشده است.");
        }

        string fullPath;
        try
        {
            // Relative paths are refused before GetFullPath runs, because GetFullPath would
            // quietly resolve them against the process's current directory.
            if (!Path.IsPathFullyQualified(path))
            {
                return Refuse("مسیر باید کامل باشد.");
            }
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Refuse("مسیر معتبر نیست.");
        }

        if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Refuse("فقط فایل با پسوند exe پذیرفته می‌شود.");
        }

        string name = Path.GetFileName(fullPath);
        if (BlockedFileNames.Contains(name))
        {
            return Refuse("این یک ابزار سیستمی است و بازی نیست.");
        }

        if (!string.IsNullOrWhiteSpace(windowsFolder))
        {
            // A trailing backslash is added before the prefix test, so that "C:\Windows" matches
            // "C:\Windows\x.exe" but not "C:\WindowsApps\x.exe".
            string windows = Path.GetFullPath(windowsFolder).TrimEnd('\\') + '\\';
            if (fullPath.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse("فایل‌های پوشه‌ی ویندوز را نمی‌توان به‌عنوان بازی اضافه کرد.");
            }
        }

        var warnings = new List<string>();
        // A leading double backslash marks a UNC network path; it is allowed, but flagged.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            warnings.Add("این فایل روی شبکه است؛ اگر شبکه قطع باشد اجرا نمی‌شود.");
        }

        return new ExternalExecutableCheck(null, warnings);
    }

    public static string SuggestTitle(string? productName, string executablePath)
    {
        var suggested = productName?.Trim();
        // A product name that is empty after trimming, or longer than 120 characters, is dropped
        // in favour of the file name. If that is empty too, a fixed default title is used.
        if (!string.IsNullOrEmpty(suggested) && suggested.Length <= MaxTitleLength)
        {
            return suggested;
        }

        string fromFile = Path.GetFileNameWithoutExtension(executablePath).Trim();
        return fromFile.Length > 0 ? fromFile : "بازی";
    }

    public static bool IsValidTitle(string? title) =>
        !string.IsNullOrWhiteSpace(title) && title.Trim().Length <= MaxTitleLength;

    public static bool IsCoverExtensionAllowed(string path) =>
        CoverExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static bool IsLauncherOwnedCover(string path, string? coverFolder = null)
    {
        try
        {
            // The same trailing-separator rule as in Validate applies. Without it, a sibling
            // folder whose name starts with the cover folder's name would count as owned by the
            // launcher.
            string root = Path.GetFullPath(coverFolder ?? DefaultCoverFolder).TrimEnd('\\') + '\\';
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // مسیر معیوب نگه می‌داریم و دست نمی‌زنیم.
            return false;
        }
    }

    private static ExternalExecutableCheck Refuse(string reason) => new(reason, []);
}

/// <param name="Error">دلیل رد؛ تهی یعنی پذیرفته.</param>
public sealed record ExternalExecutableCheck(
    string? Error,
    IReadOnlyList<string> Warnings)
{
    public bool IsAllowed => Error is null;
}
