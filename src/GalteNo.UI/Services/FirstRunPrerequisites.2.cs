/*
 * Offers, once per key-value store, to install missing Visual C++ and DirectX runtimes. OfferAsync
 * checks a stored marker and asks the detection service what is missing. It then confirms with the
 * user in Persian and records the answer before anything is installed. If accepted, it installs
 * and reports progress and outcome through two info notifications.
 */
using System.Collections.Generic;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Installation;
using GalteNo.Storage;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

internal sealed class FirstRunPrerequisites
{
    /// <summary>
    /// The stored value is never read back; any non-null value means the offer was already handled.
    /// </summary>
    private const string AskedKey = "prereq.offered.v1";

    private readonly IKeyValueRepository _store;
    private readonly IPrerequisiteDetectionService _detection;
    private readonly INotificationService _notifications;

    public FirstRunPrerequisites(
        IKeyValueRepository store,
        IPrerequisiteDetectionService detection,
        INotificationService notifications)
    {
        _store = store;
        _detection = detection;
        _notifications = notifications;
    }

    public async Task OfferAsync()
    {
        if (await _store.GetAsync(AskedKey).ConfigureAwait(true) is not null)
        {
            return;
        }

        var status = _detection.GetStatus();
        // When nothing is missing the marker is still written, so detection is skipped on later
        // runs.
        if (status.AllInstalled)
        {
            await _store.SetAsync(AskedKey, "not-needed").ConfigureAwait(true);
            return;
        }

        var missing = new List<string>();
        // Either Visual C++ architecture being absent adds a single Visual C++ entry; for example,
        // x64 present but x86 absent still lists just Visual C++.
        if (!status.VcRedistX86Installed || !status.VcRedistX64Installed)
        {
            missing.Add("Visual C++");
        }

        if (!status.DirectXRuntimeInstalled)
        {
            missing.Add("DirectX");
        }

        var yes = MessageModal.Confirm(
            "آماده\u200Cسازی برای اجرای بازی\u200Cها",
            $"برای اجرای بازی\u200Cها این موارد لازم است و روی این رایانه نیست: {string.Join("، ", missing)}.\n" +
            "اگر همین حالا یک\u200Cبار نصبشان کنیم، هنگام نصب بازی\u200Cها دیگر چیزی از آن\u200Cها دیده نمی\u200Cشود. (یک پرسش دسترسی مدیر ویندوز می\u200Cآید.)",
            "نصب همین حالا",
            "الان نه",
            destructive: false);

        // Recorded before installing, so neither a decline nor a failed install brings the
        // question back on a later run.
        await _store.SetAsync(AskedKey, yes ? "accepted" : "declined").ConfigureAwait(true);

        if (!yes)
        {
            return;
        }

        _notifications.ShowInfo("پیش\u200Cنیازها", $"در حال نصب {string.Join(" و ", missing)}؛ چند دقیقه صبر کنید…");

        Result result = await _detection.InstallMissingAsync().ConfigureAwait(true);
        // Success needs both a successful result and a fresh detection reporting everything
        // installed. Otherwise the message sends the user to the system status page in settings to
        // retry.
        _notifications.ShowInfo("پیش\u200Cنیازها",
            result.IsSuccess && _detection.GetStatus().AllInstalled
                ? "پیش\u200Cنیازها نصب شد."
                : "نصب پیش\u200Cنیازها کامل نشد؛ از تنظیمات ← وضعیت سیستم دوباره امتحان کنید.");
    }
}
