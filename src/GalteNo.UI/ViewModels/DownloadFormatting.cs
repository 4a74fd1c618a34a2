using GalteNo.Common.Formatting;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Persian labels and an icon per download status, computed in the model so
/// the views only bind.
/// </summary>
public static class DownloadFormatting
{
    /// <summary>
    /// "در صف", "در حال دانلود", "متوقف‌شده", … — the stored status word in
    /// Persian, or the word itself for a status this build does not know.
    /// </summary>
    public static string GetStatusLabel(string status) =>
        status switch
        {
            "Queued" => "در صف",
            "Active" => "در حال دانلود",
            "Paused" => "متوقف‌شده",
            "Interrupted" => "متوقف‌شده (بعد از بستن برنامه — برای ادامه، «ادامه» را بزنید)",
            "Complete" => "کامل شد",
            "Error" => "خطا",
            "Removed" => "حذف‌شده",
            _ => status,
        };

    /// <summary>
    /// A fitting icon per status, so a row reads without the label.
    /// </summary>
    public static SymbolRegular GetStatusIcon(string status) =>
        status switch
        {
            "Queued" => SymbolRegular.Timer24,
            "Active" => SymbolRegular.ArrowDown24,
            "Paused" => SymbolRegular.Pause20,
            "Interrupted" => SymbolRegular.ArrowSynchronize24,
            "Complete" => SymbolRegular.Checkmark24,
            "Error" => SymbolRegular.ErrorCircle20,
            "Removed" => SymbolRegular.Delete20,
            _ => SymbolRegular.Circle12,
        };

    /// <summary>
    /// Bytes as a Persian size label.
    /// </summary>
    public static string FormatBytes(long bytes) => PersianFormat.Bytes(bytes);

    /// <summary>
    /// Estimated time left, followed by "باقی‌مانده". Under a minute it is
    /// shown in whole seconds (at least one); digits are Persian.
    /// </summary>
    /// <param name="totalSeconds">Seconds left.</param>
    public static string FormatDuration(double totalSeconds)
    {
        // NaN, infinity and negatives all become zero, since TimeSpan.FromSeconds throws on NaN
        // and on values too large.
        var span = TimeSpan.FromSeconds(double.IsFinite(totalSeconds) ? Math.Max(0, totalSeconds) : 0);
        if (span.TotalMinutes < 1)
        {
            // The cast truncates and the floor is one, so 0 or 0.4 s shows "1 second" and 59.9 s
            // shows 59, never "0 seconds".
            return $"{PersianFormat.Number(Math.Max(1, (long)span.TotalSeconds))} ثانیه باقی‌مانده";
        }

        return $"{PersianFormat.Duration(span)} باقی‌مانده";
    }
}
