/*
 * Turns download, install, launch, uninstall, update and schedule events into NotificationDraft
 * values and publishes each one to the INotificationCenter given to the constructor, which is the
 * only state the class keeps. Each Show method sets the category and severity, a Persian title and
 * body, and, where it has them, detail text, content title and id, a target screen, an action with
 * its argument, and a key string. Methods do not depend on each other and return nothing, so they
 * can be called in any order. Draft arguments a method leaves out take the draft's defaults.
 */
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Notifications;

namespace GalteNo.UI.Services
{
    /// <summary>
    /// The application's notification sender. Each member records a notification
    /// in the notification center, so the bell, the tray and the detail dialog all
    /// agree on what happened.
    /// </summary>
    internal sealed class NotificationService : INotificationService
    {
        /// <summary>
        /// Passed as the last draft argument for completions; the update notice uses a key made
        /// from the content id and box title, so each newer version gets its own key.
        /// </summary>
        private const string DownloadDone = "download-done";
        /// <summary>
        /// ShowInstallComplete passes this as the twelfth draft argument, the same slot
        /// ShowDownloadComplete uses for DownloadDone.
        /// </summary>
        private const string InstallDone = "install-done";

        private readonly INotificationCenter _center;

        /// <summary>
        /// The center is stored without a null check, so a null center fails only at the first Show
        /// call, with a NullReferenceException.
        /// </summary>
        public NotificationService(INotificationCenter center)
        {
            _center = center;
        }

        /// <summary>
        /// The `is &gt; 0` pattern sends null, zero and negative ids to Downloads: contentId 42
        /// opens GameDetails, while null opens Downloads. The body joins both titles with a dash.
        /// </summary>
        public void ShowDownloadComplete(string contentTitle, string partTitle, int? contentId = null)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Download, NotificationSeverity.Success, "دانلود کامل شد",
                $"{contentTitle} — {partTitle}", null, contentTitle, contentId,
                contentId is > 0 ? NotificationTarget.GameDetails : NotificationTarget.Downloads,
                NotificationAction.None, null, null, DownloadDone));
        }

        /// <summary>
        /// No content id is passed, so the target is always Downloads, and errorMessage goes in the
        /// detail slot.
        /// </summary>
        public void ShowDownloadError(string contentTitle, string partTitle, string errorMessage)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Download, NotificationSeverity.Error, "خطا در دانلود",
                $"{contentTitle} — {partTitle}", errorMessage, contentTitle, null, NotificationTarget.Downloads));
        }

        /// <summary>
        /// The target is always InstalledGames. Only the action depends on the id: contentId 7
        /// gives PlayGame, while null or 0 gives None.
        /// </summary>
        public void ShowInstallComplete(string contentTitle, int? contentId = null)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Install, NotificationSeverity.Success, "نصب کامل شد", contentTitle,
                null, contentTitle, contentId, NotificationTarget.InstalledGames,
                contentId is > 0 ? NotificationAction.PlayGame : NotificationAction.None, null, null, InstallDone));
        }

        /// <summary>
        /// The action depends only on operationId, never on contentId. When an id is given,
        /// RetryInstall is published with the id's string form as its argument. Without one, the
        /// action is None and the argument is null. The target is Downloads, not InstalledGames.
        /// </summary>
        public void ShowInstallError(string contentTitle, string errorMessage, int? contentId = null,
            Guid? operationId = null)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Install, NotificationSeverity.Error, "خطا در نصب", contentTitle,
                errorMessage, contentTitle, contentId, NotificationTarget.Downloads,
                operationId is not null ? NotificationAction.RetryInstall : NotificationAction.None,
                operationId?.ToString()));
        }

        /// <summary>
        /// This is a Game-category error with no content id, so it never targets GameDetails.
        /// </summary>
        public void ShowLaunchError(string contentTitle, string errorMessage)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Game, NotificationSeverity.Error, "خطا در اجرا", contentTitle,
                errorMessage, contentTitle, null, NotificationTarget.InstalledGames));
        }

        public void ShowInfo(string title, string message)
        {
            // This is the only method using the System category. It passes four arguments, so
            // every later draft field takes its default.
            _center.Publish(new NotificationDraft(NotificationCategory.System, NotificationSeverity.Info, title, message));
        }

        /// <summary>
        /// Uninstall notices are filed under the Launch category, so they follow the same delivery
        /// rules as launch errors.
        /// </summary>
        public void ShowUninstallComplete(string contentTitle)
        {
            // This uses the Game category with Success severity. No id, action or key is passed.
            _center.Publish(new NotificationDraft(
                NotificationCategory.Game, NotificationSeverity.Success,
                "حذف بازی کامل شد", contentTitle, null, contentTitle, null, NotificationTarget.InstalledGames));
        }

        /// <summary>
        /// This matches ShowUninstallComplete except for Error severity, and it passes errorMessage
        /// as the detail text.
        /// </summary>
        public void ShowUninstallError(string contentTitle, string errorMessage)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Game, NotificationSeverity.Error,
                "خطا در حذف بازی", contentTitle, errorMessage, contentTitle, null, NotificationTarget.InstalledGames));
        }

        /// <summary>
        /// This sends a Warning whose body appends a fixed sentence to the content title. It passes
        /// no id and no detail.
        /// </summary>
        public void ShowUninstallElevationRequired(string contentTitle)
        {
            // No target is passed, so this notice uses the draft's default target.
            _center.Publish(new NotificationDraft(
                NotificationCategory.Game, NotificationSeverity.Warning,
                "نیاز به تأیید ویندوز", $"{contentTitle} — برای پاک‌سازی کامل رد سیستم، تأیید Windows لازم است.", null, contentTitle));
        }

        /// <summary>
        /// The key goes in the eleventh argument, the slot the completion methods fill with null,
        /// and the twelfth is left at its default. With contentId 12 and box "v2", the key is
        /// "update:12:v2".
        /// </summary>
        public void ShowGameUpdateAvailable(string contentTitle, int contentId, string latestBoxTitle)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Game, NotificationSeverity.Info, "نسخه‌ی تازه‌تر موجود است", contentTitle,
                $"نسخه‌ی تازه‌تر در سایت: {latestBoxTitle}", contentTitle, contentId,
                NotificationTarget.GameDetails, NotificationAction.None, null, $"update:{contentId}:{latestBoxTitle}"));
        }

        /// <summary>
        /// The count is formatted by PersianFormat.Number before interpolation. No content title or
        /// id is given, so the target is fixed to Downloads.
        /// </summary>
        public void ShowDownloadsPausedBySchedule(int count)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Download, NotificationSeverity.Info, "دانلودها متوقف شد",
                $"{PersianFormat.Number(count)} دانلود طبق زمان‌بندی (پایان بازه‌ی مجاز) متوقف شد و با شروع بازه ادامه پیدا می‌کند.",
                null, null, null, NotificationTarget.Downloads));
        }

        /// <summary>
        /// This mirrors ShowDownloadsPausedBySchedule and differs only in title and body text.
        /// </summary>
        public void ShowDownloadsResumedBySchedule(int count)
        {
            _center.Publish(new NotificationDraft(
                NotificationCategory.Download, NotificationSeverity.Info, "دانلودها ادامه پیدا کرد",
                $"{PersianFormat.Number(count)} دانلود با شروع بازه‌ی مجاز دوباره ادامه یافت.",
                null, null, null, NotificationTarget.Downloads));
        }
    }
}
