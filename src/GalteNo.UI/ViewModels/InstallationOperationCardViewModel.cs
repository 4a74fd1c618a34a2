using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// یک کارت عملیات نصب. نمونه زنده می‌ماند و <see cref="Update"/> عملیات تازه را بدون ساخت دوباره‌ی کارت
/// جایگزین می‌کند.
/// </summary>
public sealed class InstallationOperationCardViewModel : ObservableObject
{
    public InstallationOperationCardViewModel(InstallationOperation operation)
    {
        Operation = operation;
    }

    public InstallationOperation Operation { get; private set; }

    /// <summary>پیوند تصویر جلد بازی؛ خالی یعنی تصویری در دسترس نیست.</summary>
    public string CoverImageUrl { get; set; }

    /// <summary>عملیات تازه را جایگزین و تغییر همه‌ی خواص را اعلام می‌کند.</summary>
    public void Update(InstallationOperation operation)
    {
        // The same card instance is kept so bindings and list position survive; only the operation
        // it wraps is swapped.
        Operation = operation;
        // نام خالی ملک یعنی همهٔ خواص عمومی تغییر کرده‌اند.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Every property below reads through Operation, which is why Update can announce them all with
    /// one empty-name notification.
    /// </summary>
    public Guid Id => Operation.Id;
    public string ContentTitle => Operation.ContentTitle;
    public string BoxTitle => Operation.BoxTitle;

    /// <summary>برچسب وضعیت به فارسی؛ حالت‌های ناآشنا به همان رشتهٔ وضعیت برمی‌گردند.</summary>
    public string StateLabel => TranslateState(Operation.State);

    /// <summary>کلید وضعیت بصری: Active/Complete/Error.</summary>
    public string StatusKey
    {
        get
        {
            // Success is checked before failure so an Installed operation always shows Complete.
            if (IsSucceeded) return "Complete";
            if (IsFailed) return "Error";
            return "Active";
        }
    }

    /// <summary>زمان آخرین به‌روزرسانی به‌صورت UTC؛ مبنای گروه‌بندی تاریخچه.</summary>
    public DateTime WhenUtc => Operation.UpdatedAtUtc;

    /// <summary>برچسب گروه تاریخی برای سربرگ لیست؛ از <see cref="WhenUtc"/> و ساعت محلی فعلی محاسبه می‌شود.</summary>
    public string DateBucketLabel => ListGroupingLogic.Label(ListGroupingLogic.BucketOf(WhenUtc, DateTime.Now));

    /// <summary>شمایل وضعیت کارت: ✅ «نصب‌شده»، ❌ «خطادار»، ⏳ «در جریان».</summary>
    public SymbolRegular StateIcon
    {
        get
        {
            // Same order as StatusKey, so the icon and the status key never disagree.
            if (IsSucceeded) return SymbolRegular.CheckmarkCircle24;
            if (IsFailed) return SymbolRegular.ErrorCircle24;
            return SymbolRegular.Clock24;
        }
    }

    public bool IsSucceeded => Operation.State == "Installed";
    public bool IsFailed => ListGroupingLogic.IsFailedState(Operation.State);

    /// <summary>جزئیات زندهٔ اجرای فعلی؛ خالی یعنی چیزی برای نمایش نیست.</summary>
    public string LiveDetail { get; set; } = string.Empty;
    /// <summary>
    /// Not notified when LiveDetail changes; the binding refreshes only on Update's all-properties
    /// notification.
    /// </summary>
    public bool HasLiveDetail => !string.IsNullOrEmpty(LiveDetail);

    /// <summary>آیا در این اجرا موسیقی نصب‌کننده پخش شد.</summary>
    public bool HasInstallerSound { get; set; }
    /// <summary>
    /// Not observable on its own; a toggled value reaches SoundTip only after the next Update.
    /// </summary>
    public bool InstallerMuted { get; set; }

    public string SoundTip => InstallerMuted ? "وصل کردن موسیقی نصب‌کننده" : "قطع کردن موسیقی نصب‌کننده";

    public string ErrorMessage => Operation.ErrorMessage;
    /// <summary>
    /// HasError follows ErrorMessage, not State, so a failed state without a message still counts
    /// as error-free here.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Operation.ErrorMessage);

    /// <summary>حالت‌های «در جریان»: بدون خطا و نه در حالت‌های پایانی یا منتظر کاربر.</summary>
    public bool IsInProgress
        => !HasError && !IsFailed && Operation.State is not ("Installed" or "ManualInstallationPending" or "ExecutableNotFound"
            or "WaitingForInstall" or "ReadyForManualInstall");

    /// <summary>حالت‌هایی که فایل‌ها آماده‌ی نصب‌اند؛ دکمه‌های پوشه و آغاز نصب فقط در همین حالت.</summary>
    public bool CanStartInstall => Operation.State is "WaitingForInstall" or "ReadyForManualInstall";
    /// <summary>
    /// The download folder is offered in exactly the states where an install can start.
    /// </summary>
    public bool CanOpenDownloadFolder => CanStartInstall;

    /// <summary>حالت‌هایی که تلاش دوباره از ابتدا را مجاز می‌کنند.</summary>
    public bool CanRetry => FullyRetryableStates.Contains(Operation.State);

    /// <summary>حالت‌هایی که تلاش دوباره از همان نصب است نه از نو.</summary>
    public bool CanRetryExecutableDiscovery => PostInstallStates.Contains(Operation.State);

    /// <summary>
    /// Needs both the manual-install state and a recorded installer path; either missing hides the
    /// button.
    /// </summary>
    public bool CanOpenInstaller => Operation.State is "ManualInstallationPending" && !string.IsNullOrEmpty(Operation.InstallerPath);
    /// <summary>
    /// Every state except Installed can be cancelled, including failed and cancelled ones.
    /// </summary>
    public bool CanCancel => Operation.State != "Installed";

    /// <summary>برچسب فارسی وضعیت؛ حالت‌های ناآشنا بی‌تغییر برمی‌گردند.</summary>
    private static string TranslateState(string state) => state switch
    {
        "Pending" => "در انتظار",
        "WaitingForInstall" => "منتظر نصب",
        "ReadyForManualInstall" => "آماده‌ی نصب مجدد",
        "ValidatingArchive" => "در حال بررسی فایل‌ها",
        "PreparingPrerequisites" => "در حال آماده‌سازی پیش‌نیازها",
        "Extracting" => "در حال استخراج",
        "DetectingInstaller" => "در حال شناسایی نصب‌کننده",
        "MountingImage" => "در حال باز کردن تصویر دیسک (ISO)",
        "Installing" => "در حال نصب",
        "VerifyingInstallation" => "در حال تأیید نصب",
        "DetectingExecutable" => "در حال یافتن فایل اجرایی",
        "Installed" => "نصب شد",
        "MissingPart" => "پارت گمشده",
        "ArchiveInvalid" => "آرشیو نامعتبر",
        "InsufficientDiskSpace" => "فضای دیسک ناکافی",
        "ExtractionFailed" => "استخراج ناموفق",
        "InstallerNotFound" => "نصب‌کننده پیدا نشد",
        "MountFailed" => "باز کردن ISO ناموفق",
        "ManualInstallationPending" => "نیاز به نصب دستی",
        "InstallationFailed" => "نصب ناموفق",
        "ExecutableNotFound" => "فایل اجرایی پیدا نشد",
        "Cancelled" => "لغو شد",
        _ => state,
    };

    /// <summary>شکست‌هایی که تلاش دوباره از ابتدا برایشان مجاز است.</summary>
    private static readonly HashSet<string> FullyRetryableStates = new(StringComparer.Ordinal)
    {
        "MissingPart", "ArchiveInvalid", "InsufficientDiskSpace", "ExtractionFailed",
        "InstallerNotFound", "MountFailed"
    };

    /// <summary>
    /// State comparisons are ordinal and case-sensitive, so only exact state strings match, as in
    /// the switch and patterns above.
    /// </summary>
    private static readonly HashSet<string> PostInstallStates = new(StringComparer.Ordinal)
    {
        "ManualInstallationPending", "ExecutableNotFound"
    };
}
