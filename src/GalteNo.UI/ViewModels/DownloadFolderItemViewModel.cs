using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One row in the download-folders list. Useful labels (Persian, with disk
/// space) are computed here so the page only binds.
/// </summary>
public sealed class DownloadFolderItemViewModel
{
    public DownloadFolderItemViewModel(DownloadFolderInfo info)
    {
        Info = info;
    }

    public DownloadFolderInfo Info { get; }

    public string Path => Info.Path;

    public bool IsPrimary => Info.IsPrimary;

    public bool IsBuiltIn => Info.IsBuiltIn;

    /// <summary>
    /// True when the folder is not the default and can be made the default.
    /// </summary>
    public bool CanMakePrimary => !Info.IsPrimary && Info.Exists;

    /// <summary>
    /// True when the folder can be removed from the setup list (built-in game
    /// folders cannot be).
    /// </summary>
    public bool CanRemove => !Info.IsPrimary && !Info.IsBuiltIn;

    /// <summary>
    /// True when the disk is either nearly full (under 15 GB free) or has
    /// less than 5% of its space free.
    /// </summary>
    public bool IsLowSpace =>
        Info.Exists
        && Info.TotalBytes > 0
        && (Info.FreeBytes < 15L * 1024 * 1024 * 1024
            || Info.FreeBytes * 20 < Info.TotalBytes);

    /// <summary>
    /// Used share of the disk, clamped to 0–100, for the progress bar.
    /// </summary>
    public double UsedPercent =>
        Info.TotalBytes <= 0
            ? 0
            : Math.Clamp((Info.TotalBytes - Info.FreeBytes) * 100.0 / Info.TotalBytes, 0, 100);

    /// <summary>
    /// "آزاد: ۲۳۴٫۵ گیگابایت از ۹۳۲ گیگابایت" for a reachable folder,
    /// otherwise a plain Persian note that the drive is not there.
    /// </summary>
    public string SpaceText
    {
        get
        {
            // Checked before TotalBytes, so a missing folder always shows the "not found" text
            // even if sizes are stale.
            if (!Info.Exists)
            {
                return "پوشه پیدا نشد (درایو وصل است؟)";
            }

            if (Info.TotalBytes <= 0)
            {
                return "حجم درایو خوانده نشد";
            }

            return $"آزاد: {PersianFormat.Bytes(Info.FreeBytes)} از {PersianFormat.Bytes(Info.TotalBytes)}";
        }
    }

    /// <summary>
    /// "۳ فایل" with Persian digits, or a plain "no downloads" otherwise.
    /// </summary>
    public string CountText =>
        Info.DownloadCount == 0
            ? "دانلودی ندارد"
            : $"{PersianFormat.Number(Info.DownloadCount)} فایل";
}
