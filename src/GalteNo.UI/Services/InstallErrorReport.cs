/*
 * Builds a plain-text report of a failed installation from an InstallationOperation, an optional
 * PrerequisiteStatus and the tail of the launcher log. Build makes the full report. BuildForTicket
 * reuses Build's output, keeps everything before the log heading, and refills the rest with the
 * newest log lines that fit a character budget. WriteAndShow saves Build's output to the launcher
 * log folder and asks Explorer to highlight the file.
 */
using System.Diagnostics;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Settings;
using GalteNo.Installation;
using GalteNo.Installation.Logging;

namespace GalteNo.UI.Services;

/// <summary>ساخت گزارش خطای نصب — همچنین پیش‌نویس تیکت پشتیبانی.</summary>
internal static class InstallErrorReport
{
    private const int LogLines = 400;
    private const int TicketLimit = 4900;

    public static string Build(InstallationOperation operation, PrerequisiteStatus? prerequisites)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("گزارش خطای نصب — سکانس");
        sb.AppendLine(new string('=', 40));
        sb.AppendLine($"زمان گزارش: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"نسخه‌ی لانچر: {typeof(InstallErrorReport).Assembly.GetName().Version}");
        sb.AppendLine($"ویندوز: {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")} بیت)");
        sb.AppendLine($"پوشه‌ی سکانس: {LorvedexAppsLayout.Root}");

        sb.AppendLine();
        sb.AppendLine("نصب");
        sb.AppendLine(new string('-', 40));
        sb.AppendLine($"بازی: {operation.ContentTitle} (شناسه {operation.ContentId})");
        sb.AppendLine($"باکس: {operation.BoxTitle}");
        sb.AppendLine($"وضعیت: {operation.State}");
        sb.AppendLine($"کد خطا: {operation.ErrorCode ?? "-"}");
        sb.AppendLine($"پیام: {operation.ErrorMessage ?? "-"}");
        sb.AppendLine($"نصب‌کننده: {operation.InstallerPath ?? "-"} ({operation.InstallerFrameworkType ?? "-"})");
        sb.AppendLine($"کد خروج نصب‌کننده: {operation.InstallerExitCode?.ToString() ?? "-"}");
        sb.AppendLine($"پوشه‌ی استخراج: {operation.ExtractedDirectory ?? "-"}");
        sb.AppendLine($"تصویر دیسک: {operation.MountedIsoPath ?? "-"}");
        sb.AppendLine($"ساخته شد: {operation.CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}، آخرین تغییر: {operation.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");

        if (prerequisites is not null)
        {
            sb.AppendLine();
            sb.AppendLine("پیش‌نیازها");
            sb.AppendLine(new string('-', 40));
            sb.AppendLine($"VC++ x86: {(prerequisites.VcRedistX86Installed ? "نصب" : "نصب‌نشده")}");
            sb.AppendLine($"VC++ x64: {(prerequisites.VcRedistX64Installed ? "نصب" : "نصب‌نشده")}");
            sb.AppendLine($"DirectX: {(prerequisites.DirectXRuntimeInstalled ? "نصب" : "نصب‌نشده")}");
        }

        sb.AppendLine();
        sb.AppendLine($"آخرین {LogLines} خط لاگ لانچر");
        sb.AppendLine(new string('-', 40));
        foreach (var line in LauncherLog.ReadTail(LogLines))
            sb.AppendLine(line);

        return sb.ToString();
    }

    /// <summary>متن کوتاه‌شده برای تیکت پشتیبانی.</summary>
    public static string BuildForTicket(InstallationOperation operation, PrerequisiteStatus? prerequisites)
    {
        // اول مشخصات نصب و پیش‌نیازها — مهم‌ترین بخش — کامل می‌آیند؛
        // بعد تا جایی که جا می‌شود خط‌های لاگ (از ته به بالا).
        var full = Build(operation, prerequisites);
        // The heading searched for must match the heading Build writes exactly. If it is missing
        // (-1), or sits at position 0, head becomes the whole report.
        var logMarker = full.IndexOf($"آخرین {LogLines} خط لاگ لانچر", StringComparison.Ordinal);
        var head = logMarker > 0 ? full[..logMarker] : full;
        // When the header section alone reaches the limit, it is cut and no log lines are added.
        if (head.Length >= TicketLimit)
            return head[..TicketLimit];

        // Keeps 60 characters spare for the heading added in the return. For example, a
        // 3000-character head leaves 4900 - 3000 - 60 = 1840 characters for log lines.
        var remaining = TicketLimit - head.Length - 60;
        // The lines are reversed so the newest come first. The loop stops at the first line that
        // does not fit, so only a contiguous block of the newest lines is kept.
        var logLines = LauncherLog.ReadTail(LogLines).AsEnumerable().Reverse().ToList();
        var kept = new List<string>();
        var used = 0;
        foreach (var line in logLines)
        {
            var clipped = line.Length > 220 ? line[..220] : line;
            // Each kept line counts its clipped length plus 2 for the line break. A 250-character
            // line is clipped to 220 and costs 222.
            if (used + clipped.Length + 2 > remaining) break;
            kept.Add(clipped);
            used += clipped.Length + 2;
        }
        // Restores chronological order before joining.
        kept.Reverse();

        return head + "آخرین خط‌های لاگ لانچر" + Environment.NewLine + string.Join(Environment.NewLine, kept);
    }

    /// <summary>نوشتن فایل گزارش و نشان‌دادنش در اکسپلورر.</summary>
    public static string WriteAndShow(InstallationOperation operation, PrerequisiteStatus? prerequisites)
    {
        Directory.CreateDirectory(LauncherLog.Folder);
        var path = Path.Combine(LauncherLog.Folder, $"install-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // UTF8Encoding(true) writes a byte-order mark.
        File.WriteAllText(path, Build(operation, prerequisites), new System.Text.UTF8Encoding(true));

        try
        {
            // The /select switch opens Explorer with the file highlighted. A Win32Exception from
            // starting it is ignored, so the path is still returned.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
        return path;
    }
}
