using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Installation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// داده‌های صفحه‌ی مقایسه‌ی سخت‌افزار (CPU/GPU/RAM) و انتخاب پوشه‌ی نصب.
/// نمره‌ی سیستم کاربر با حداقل/پیشنهادی عنوان مقایسه می‌شود. فضای خالی واقعی
/// از طریق <see cref="IDiskSpaceService"/> خوانده می‌شود.
/// </summary>
public sealed partial class HardwareComparisonViewModel : ObservableObject
{
    /// <summary>حداکثر عرض پیکسلی نوار پیشرفت در کارت مقایسه‌ی سخت‌افزار.</summary>
    private const double MaxBarWidth = 220;
    /// <summary>
    /// FreeSpaceMb calls this service on every read, so each binding or dependent property triggers
    /// a fresh disk query.
    /// </summary>
    private readonly IDiskSpaceService _diskSpaceService;

    public HardwareComparisonViewModel(IDiskSpaceService diskSpaceService)
    {
        _diskSpaceService = diskSpaceService;
    }

    /// <summary>سرویس مدیریت پوشه‌های دانلود.</summary>
    public IDownloadFoldersService? FoldersService { get; init; }

    /// <summary>پوشه‌های دانلود موجود.</summary>
    public ObservableCollection<string> Folders { get; } = new();

    /// <summary>
    /// Every dependent value is computed on read from the disk service, so changing the folder must
    /// re-raise all of them. Cards is included because it contains StorageRing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreeSpaceMb))]
    [NotifyPropertyChangedFor(nameof(FreeSpaceText))]
    [NotifyPropertyChangedFor(nameof(HasEnoughSpace))]
    [NotifyPropertyChangedFor(nameof(SpaceStatusText))]
    [NotifyPropertyChangedFor(nameof(CanStartDownload))]
    [NotifyPropertyChangedFor(nameof(StorageRing))]
    [NotifyPropertyChangedFor(nameof(Cards))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private string _selectedFolder = string.Empty;

    /// <summary>نام بازی‌ای که کاربر برای دانلودش تأیید کرده.</summary>
    public required string GameTitle { get; init; }

    /// <summary>حجم لازم دانلود (مگابایت).</summary>
    public required double RequiredSpaceMb { get; init; }

    /// <summary>فضای خالی واقعی پوشه‌ی انتخاب‌شده (مگابایت) از وضعیت سیستم.</summary>
    public double FreeSpaceMb => _diskSpaceService.GetFreeSpaceMb(SelectedFolder);

    /// <summary>فضای لازم برای دانلود + استخراج + نصب (مگابایت)؛ دو برابر حجم دانلود.</summary>
    public double NeededSpaceMb => RequiredSpaceMb * 2;

    /// <summary>آیا فضای خالی واقعی حداقل دو برابر حجم دانلود است؟</summary>
    public bool HasEnoughSpace => FreeSpaceMb >= NeededSpaceMb;

    /// <summary>حجم لازم برای نمایش.</summary>
    public string RequiredSpaceText => FormatMegabytes(RequiredSpaceMb);

    /// <summary>فضای خالی واقعی برای نمایش.</summary>
    public string FreeSpaceText => FormatMegabytes(FreeSpaceMb);

    /// <summary>متن وضعیت فضای انتخاب‌شده برای نمایش در برابر کاربر،
    /// بر پایه‌ی وضعیت واقعی سیستم و نه یک مقدار ثابت.</summary>
    public string SpaceStatusText => HasEnoughSpace
        ? $"فضای کافی — {FreeSpaceText} آزاد از {FormatMegabytes(NeededSpaceMb)} موردنیاز."
        : $"فضای خالی کافی نیست. دانلود، استخراج و نصب حداقل دو برابر حجم دانلود ({FormatMegabytes(NeededSpaceMb)}) فضا می‌خواهد (اکنون {FreeSpaceText} آزاد است) — پوشه‌ی دیگری انتخاب کنید.";

    /// <summary>مجوز شروع: فقط وقتی که فضای خالی واقعی پوشه‌ی انتخاب‌شده کافی باشد.</summary>
    public bool CanStartDownload => HasEnoughSpace;

    /// <summary>آیا گزینه‌ی «شورتکات در دسکتاپ» انتخاب شده؟</summary>
    [ObservableProperty]
    private bool _createDesktopShortcut = true;

    /// <summary>آیا گزینه‌ی «شورتکات در منوی استارت» انتخاب شده؟</summary>
    [ObservableProperty]
    private bool _createStartMenuShortcut = true;

    /// <summary>نام پردازنده‌ی سیستم کاربر.</summary>
    public string UserCpuModel { get; init; } = "نامشخص";

    /// <summary>امتیاز CPU سیستم کاربر؛ نامشخص → <c>null</c> (همین‌طور در ادامه).</summary>
    public int? UserCpuScore { get; init; }

    /// <summary>نام پردازنده موردنیاز بازی برای <strong>حداقل</strong> سیستم.</summary>
    public string? MinCpuModel { get; init; }

    /// <summary>امتیاز CPU <strong>حداقل</strong> سیستم موردنیاز بازی.</summary>
    public int? MinCpuScore { get; init; }

    /// <summary>نام پردازنده موردنیاز بازی برای سیستم <strong>پیشنهادی</strong>.</summary>
    public string? RecCpuModel { get; init; }

    /// <summary>امتیاز CPU سیستم <strong>پیشنهادی</strong> بازی.</summary>
    public int? RecCpuScore { get; init; }

    /// <summary>نام کارت گرافیک سیستم کاربر.</summary>
    public string UserGpuModel { get; init; } = "نامشخص";

    /// <summary>امتیاز GPU سیستم کاربر.</summary>
    public int? UserGpuScore { get; init; }

    /// <summary>نام کارت گرافیک موردنیاز بازی برای حداقل سیستم.</summary>
    public string? MinGpuModel { get; init; }

    /// <summary>امتیاز GPU حداقل سیستم موردنیاز بازی.</summary>
    public int? MinGpuScore { get; init; }

    /// <summary>نام کارت گرافیک موردنیاز بازی برای سیستم پیشنهادی.</summary>
    public string? RecGpuModel { get; init; }

    /// <summary>امتیاز GPU سیستم پیشنهادی بازی.</summary>
    public int? RecGpuScore { get; init; }

    /// <summary>RAM سیستم کاربر (گیگابایت).</summary>
    public double UserRamGb { get; init; }

    /// <summary>RAM موردنیاز بازی برای حداقل سیستم (گیگابایت).</summary>
    public int? MinRamGb { get; init; }

    /// <summary>RAM موردنیاز بازی برای سیستم پیشنهادی (گیگابایت).</summary>
    public int? RecRamGb { get; init; }

    /// <summary>آیا مقایسه‌ی CPU در دسترس است؟</summary>
    public bool HasCpuComparison => MinCpuScore.HasValue || RecCpuScore.HasValue;

    /// <summary>آیا مقایسه‌ی GPU در دسترس است؟</summary>
    public bool HasGpuComparison => MinGpuScore.HasValue || RecGpuScore.HasValue;

    /// <summary>آیا مقایسه‌ی RAM در دسترس است؟</summary>
    public bool HasRamComparison => MinRamGb.HasValue || RecRamGb.HasValue;

    /// <summary>آیا حداقل یک مؤلفه قابل مقایسه است؟</summary>
    public bool HasAnyComparison => HasCpuComparison || HasGpuComparison || HasRamComparison;

    /// <summary>نمایش امتیاز CPU سیستم کاربر (یا «نامشخص»).</summary>
    public string UserCpuScoreText => FormatScore(UserCpuScore);

    /// <summary>نمایش امتیاز CPU حداقل (یا «نامشخص»).</summary>
    public string MinCpuScoreText => FormatScore(MinCpuScore);

    /// <summary>نمایش امتیاز CPU پیشنهادی (یا «نامشخص»).</summary>
    public string RecCpuScoreText => FormatScore(RecCpuScore);

    /// <summary>نمایش امتیاز GPU سیستم کاربر (یا «نامشخص»).</summary>
    public string UserGpuScoreText => FormatScore(UserGpuScore);

    /// <summary>نمایش امتیاز GPU حداقل (یا «نامشخص»).</summary>
    public string MinGpuScoreText => FormatScore(MinGpuScore);

    /// <summary>نمایش امتیاز GPU پیشنهادی (یا «نامشخص»).</summary>
    public string RecGpuScoreText => FormatScore(RecGpuScore);

    /// <summary>نمایش RAM سیستم کاربر.</summary>
    public string UserRamText => $"{PersianFormat.Number(UserRamGb, 1)} گیگابایت";

    /// <summary>نمایش RAM حداقل (یا «نامشخص»).</summary>
    public string MinRamText => MinRamGb is { } m ? $"{m} گیگابایت" : "نامشخص";

    /// <summary>نمایش RAM پیشنهادی (یا «نامشخص»).</summary>
    public string RecRamText => RecRamGb is { } m ? $"{m} گیگابایت" : "نامشخص";

    /// <summary>عرض نوار پیشرفت CPU سیستم کاربر به پیکسل.</summary>
    public double UserCpuBarWidth => BarWidth(UserCpuScore, CpuMaxScore);

    /// <summary>عرض نوار پیشرفت CPU حداقل به پیکسل.</summary>
    public double MinCpuBarWidth => BarWidth(MinCpuScore, CpuMaxScore);

    /// <summary>عرض نوار پیشرفت CPU پیشنهادی به پیکسل.</summary>
    public double RecCpuBarWidth => BarWidth(RecCpuScore, CpuMaxScore);

    /// <summary>عرض نوار پیشرفت GPU سیستم کاربر به پیکسل.</summary>
    public double UserGpuBarWidth => BarWidth(UserGpuScore, GpuMaxScore);

    /// <summary>عرض نوار پیشرفت GPU حداقل به پیکسل.</summary>
    public double MinGpuBarWidth => BarWidth(MinGpuScore, GpuMaxScore);

    /// <summary>عرض نوار پیشرفت GPU پیشنهادی به پیکسل.</summary>
    public double RecGpuBarWidth => BarWidth(RecGpuScore, GpuMaxScore);

    /// <summary>حداکثر امتیاز برای مقیاس‌بندی نوارهای CPU (شامل سیستم کاربر، حداقل و پیشنهادی؛ بدون داده ۱).</summary>
    private int CpuMaxScore => Max(UserCpuScore, MinCpuScore, RecCpuScore);

    /// <summary>حداکثر امتیاز برای مقیاس‌بندی نوارهای GPU.</summary>
    private int GpuMaxScore => Max(UserGpuScore, MinGpuScore, RecGpuScore);

    /// <summary>وضعیت آماده‌سازی CPU سیستم کاربر نسبت به حداقل و پیشنهادی.</summary>
    public HardwareStatusLevel CpuStatus => ComputeStatus(UserCpuScore, MinCpuScore, RecCpuScore);

    /// <summary>وضعیت آماده‌سازی GPU سیستم کاربر نسبت به حداقل و پیشنهادی.</summary>
    public HardwareStatusLevel GpuStatus => ComputeStatus(UserGpuScore, MinGpuScore, RecGpuScore);

    /// <summary>وضعیت کلی سیستم نسبت به مؤلفه‌های قابل مقایسه (با کمترین وضعیت از مؤلفه‌ها بازنمایی می‌شود).</summary>
    public HardwareStatusLevel OverallStatus
    {
        get
        {
            // Unknown entries are dropped first so that a missing score does not pull the overall
            // verdict down. If both are Unknown, the result stays Unknown.
            var statuses = new[] { CpuStatus, GpuStatus }.Where(status => status != HardwareStatusLevel.Unknown).ToList();
            // Min returns the lowest enum value, so which status counts as "worst" depends on the
            // declared member order of HardwareStatusLevel. Only CPU and GPU feed this verdict;
            // RAM and storage do not.
            return statuses.Count == 0 ? HardwareStatusLevel.Unknown : statuses.Min();
        }
    }

    /// <summary>پیام حکم کلی سیستم کاربر (بر پایه‌ی وضعیت آماده‌سازی) را برمی‌گرداند.</summary>
    public string VerdictText => OverallStatus switch
    {
        HardwareStatusLevel.MeetsRecommended => "سیستم شما بازی را با کیفیت پیشنهادی اجرا می‌کند.",
        HardwareStatusLevel.MeetsMinimum => "سیستم شما حداقل سیستم موردنیاز را دارد، اما پایین‌تر از سیستم پیشنهادی است.",
        HardwareStatusLevel.BelowMinimum => "سیستم شما پایین‌تر از حداقل سیستم موردنیاز است. اجرای بازی ممکن است با مشکل مواجه شود.",
        _ => "اطلاعات کافی برای مقایسه‌ی دقیق سیستم شما با این بازی موجود نیست.",
    };

    /// <summary>وضعیت RAM سیستم کاربر نسبت به حداقل و پیشنهادی.</summary>
    public HardwareStatusLevel RamStatus
    {
        // Zero or negative user RAM is read as "not detected" and yields Unknown, whatever the
        // game requires.
        get
        {
            // مقایسه‌ی ساده با ۱۰٪ تلورانس.
            if (UserRamGb <= 0) return HardwareStatusLevel.Unknown;
            // A 10% tolerance applies, so 16 GB recommended accepts 14.4 GB or more. Recommended
            // is checked before minimum, so a user who clears it never falls through to the
            // minimum test.
            if (RecRamGb is { } rec && UserRamGb >= rec * 0.9) return HardwareStatusLevel.MeetsRecommended;
            if (MinRamGb is { } min)
                return UserRamGb >= min * 0.9 ? HardwareStatusLevel.MeetsMinimum : HardwareStatusLevel.BelowMinimum;
            // This is reached only when a recommended value exists but the user is below it and no
            // minimum is given.
            return HardwareStatusLevel.Unknown;
        }
    }

    /// <summary>فرمان انتخاب پوشه (برای دکمه‌ی کارت فضای ذخیره‌سازی).</summary>
    public ICommand? ChooseFolderCommand { get; set; }

    /// <summary>ترتیب کارت‌های مقایسه: CPU→GPU→RAM→Storage.</summary>
    public IReadOnlyList<HardwareRing> Cards =>
        new[] { CpuRing, GpuRing, RamRing, StorageRing }
            .OfType<HardwareRing>()
            .ToList();

    /// <summary>آیا پنل مقایسه نمایش داده شود؟</summary>
    public bool HasPanel => HasAnyComparison || RequiredSpaceMb > 0;

    /// <summary>حلقه‌ی استاندارد CPU.</summary>
    public HardwareRing? CpuRing => HasCpuComparison
        ? ScoreRing("پردازنده (CPU)", "DeveloperBoard24", UserCpuModel, UserCpuScore, MinCpuScore, RecCpuScore, CpuStatus)
        : null;

    /// <summary>حلقه‌ی استاندارد GPU.</summary>
    public HardwareRing? GpuRing => HasGpuComparison
        ? ScoreRing("گرافیک (GPU)", "Video24", UserGpuModel, UserGpuScore, MinGpuScore, RecGpuScore, GpuStatus)
        : null;

    /// <summary>حلقه‌ی استاندارد حافظه.</summary>
    public HardwareRing? RamRing
    {
        get
        {
            if (!HasRamComparison) return null;
            // The text label prefers the minimum, but the ring fill below uses the larger of min
            // and rec. For example, with min 8, rec 16 and user 12, the label reads "12 / 8" while
            // the fill is 12/16 = 0.75.
            var refGb = (double)(MinRamGb ?? RecRamGb ?? 0);
            // Missing values count as 0 here. If both are 0, the fill falls back to 0 instead of
            // dividing by zero.
            var max = Math.Max(MinRamGb ?? 0, RecRamGb ?? 0);
            return new HardwareRing(
                "حافظه (RAM)", "Database24", string.Empty,
                max > 0 ? Math.Clamp(UserRamGb / max, 0.0, 1.0) : 0.0,
                $"{PersianFormat.Number(UserRamGb, 1)} / {PersianFormat.Number(refGb, 0)}",
                "گیگابایت", RamStatus,
                RamShort(UserRamGb),
                MinRamGb is { } m ? RamShort(m) : "نامشخص",
                RecRamGb is { } r ? RamShort(r) : "نامشخص");
        }
    }

    /// <summary>حلقه‌ی استاندارد فضای ذخیره‌سازی.</summary>
    public HardwareRing? StorageRing
    {
        get
        {
            // With no known download size, the storage card is left out of Cards entirely.
            if (RequiredSpaceMb <= 0) return null;
            var free = FreeSpaceMb;
            var needed = NeededSpaceMb;
            // There are three tiers. Twice the download size or more is "recommended". At least
            // the download size itself is "minimum". Anything less is below. For example, with a
            // 10240 MB download, 20480 MB is needed, and 15000 MB free gives MeetsMinimum.
            var status = free >= needed
                ? HardwareStatusLevel.MeetsRecommended
                : free >= RequiredSpaceMb ? HardwareStatusLevel.MeetsMinimum : HardwareStatusLevel.BelowMinimum;
            return new HardwareRing(
                "فضای ذخیره‌سازی", "Storage24", SelectedFolder,
                needed > 0 ? Math.Clamp(free / needed, 0.0, 1.0) : 1.0,
                $"{PersianFormat.Number(free / 1024.0, 0)} / {PersianFormat.Number(needed / 1024.0, 0)}",
                "گیگابایت", status,
                FormatMegabytes(free),
                FormatMegabytes(RequiredSpaceMb),
                FormatMegabytes(needed),
                "فضای آزاد", "حجم دانلود", "موردنیاز (۲ برابر)",
                HasEnoughSpace ? null : "فضا برای دانلود، استخراج و نصب کافی نیست.",
                HasEnoughSpace || ChooseFolderCommand is null ? null : "انتخاب پوشه‌ی دیگر", ChooseFolderCommand);
        }
    }

    /// <summary>RAM را به نمایش کوتاه فارسی تبدیل می‌کند.</summary>
    private static string RamShort(double gigabytes) => PersianFormat.Number(gigabytes, gigabytes % 1 == 0 ? 0 : 1) + " گیگ";

    /// <summary>حلقه‌ی کارت امتیاز CPU/GPU.</summary>
    private static HardwareRing? ScoreRing(string title, string icon, string? model, int? user, int? min, int? rec, HardwareStatusLevel status)
    {
        // The fill is measured against the higher requirement, and the clamp keeps a user above it
        // at a full ring.
        var reference = Math.Max(min ?? 0, rec ?? 0);
        // The label shows the minimum when present, otherwise the recommended value, so it can
        // differ from the fill's reference.
        var refValue = min ?? rec;
        return new HardwareRing(
            title, icon, model ?? string.Empty,
            user.HasValue && reference > 0 ? Math.Clamp((double)user.Value / reference, 0.0, 1.0) : 0.0,
            $"{FormatScore(user)} / {FormatScore(refValue)}",
            "امتیاز", status,
            FormatScore(user), FormatScore(min), FormatScore(rec));
    }

    /// <summary>متن خلاصه‌ی مقایسه‌ی سخت‌افزار.</summary>
    public string SummaryText
    {
        get
        {
            // This order fixes the order of names inside each joined sentence. A component without
            // requirement data is forced to Unknown, so it appears in no line.
            var parts = new[]
            {
                ("پردازنده", HasCpuComparison ? CpuStatus : HardwareStatusLevel.Unknown),
                ("کارت گرافیک", HasGpuComparison ? GpuStatus : HardwareStatusLevel.Unknown),
                ("حافظه", HasRamComparison ? RamStatus : HardwareStatusLevel.Unknown),
            };

            // Names joined with " و " give an empty string when nothing matches, and that empty
            // string is what suppresses the line below.
            string Names(Func<HardwareStatusLevel, bool> pick) =>
                string.Join(" و ", parts.Where(p => pick(p.Item2)).Select(p => p.Item1));

            var meetsRec = Names(level => level == HardwareStatusLevel.MeetsRecommended);
            var meetsMin = Names(level => level == HardwareStatusLevel.MeetsMinimum);
            var below = Names(level => level == HardwareStatusLevel.BelowMinimum);

            var lines = new List<string>();
            if (meetsRec.Length > 0)
                lines.Add($"عملکرد سیستم شما در بخش {meetsRec} در حد پیشنهادی یا بهتر است.");
            if (meetsMin.Length > 0)
                lines.Add($"{meetsMin} حداقل موردنیاز را دارد، اما از حد پیشنهادی پایین‌تر است.");
            if (below.Length > 0)
                lines.Add($"اما {below} ضعیف‌تر از حداقل موردنیاز بازی است.");
            // The space warning is added only when a download size is known, matching the
            // StorageRing guard.
            if (RequiredSpaceMb > 0 && !HasEnoughSpace)
                lines.Add("فضای پوشه‌ی انتخاب‌شده برای دانلود و نصب کافی نیست.");

            // The fallback text appears only when no component was classified and space is not
            // short.
            return lines.Count > 0
                ? string.Join(Environment.NewLine, lines)
                : "اطلاعات کافی برای خلاصه‌ی وضعیت سیستم شما موجود نیست.";
        }
    }

    /// <summary>یک امتیاز را به متن نمایشی فارسی تبدیل می‌کند؛ <c>null</c> یعنی نامشخص.</summary>
    private static string FormatScore(int? score) =>
        score is { } value ? PersianFormat.Number(value) : "نامشخص";

    /// <summary>بزرگ‌ترین امتیاز معتبر را باز می‌گرداند (بدون امتیاز معتبر ۱).</summary>
    private static int Max(params int?[] scores)
    {
        var valid = scores.Where(s => s.HasValue).Select(s => s!.Value).ToList();
        // Returning 1 when no score exists keeps BarWidth from dividing by zero.
        return valid.Count == 0 ? 1 : valid.Max();
    }

    /// <summary>عرض نوار پیشرفت را به پیکسل (داخل یک مقیاس مشترک) تبدیل می‌کند؛ امتیاز نامشخص → 0.</summary>
    private static double BarWidth(int? score, int maxScore)
    {
        if (score is not { } value)
            return 0;
        // Bars share one scale per component. For example, with a max of 8000, a score of 4000
        // gives 220 * 4000 / 8000 = 110 px, and the largest score always fills MaxBarWidth.
        return MaxBarWidth * value / maxScore;
    }

    /// <summary>وضعیت سیستم کاربر نسبت به حداقل و پیشنهادی را با توجه به امتیاز (در صورت موجود) تعیین می‌کند.</summary>
    private static HardwareStatusLevel ComputeStatus(int? userScore, int? minScore, int? recScore)
    {
        if (userScore is not { } user)
            return HardwareStatusLevel.Unknown;

        // امتیاز مساوی نیز قبول است.
        if (recScore is { } rec && user >= rec)
            return HardwareStatusLevel.MeetsRecommended;

        if (minScore is { } min)
            return user >= min ? HardwareStatusLevel.MeetsMinimum : HardwareStatusLevel.BelowMinimum;

        // This is reached when there is no minimum and the recommended score is either absent or
        // not reached.
        return HardwareStatusLevel.Unknown;
    }

    /// <summary>مگابایت را به نمایش فارسی تبدیل می‌کند (۱۰۲۴ مگابایت به بالا به گیگابایت).</summary>
    private static string FormatMegabytes(double megabytes) => megabytes >= 1024
        ? $"{PersianFormat.Number(megabytes / 1024.0, 1)} گیگابایت"
        : $"{PersianFormat.Number(megabytes, 0)} مگابایت";
}
