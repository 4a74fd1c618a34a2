// Unit: one-time game prerequisite offer at launcher start.
using GalteNo.Common.Results;
using GalteNo.Installation;
using GalteNo.Storage;
using GalteNo.UI.Views.Modal;
using GalteNo.AppServices;
namespace GalteNo.UI.Services;

/// <summary>
/// One-time prompt to install Visual C++ and DirectX when the system status shows game
/// requirements are missing. ONLY ONCE: the answer is stored as
/// accepted/declined/not-needed and the offer is never made again.
/// </summary>
internal sealed class FirstRunPrerequisites(IKeyValueRepository store, IPrerequisiteDetectionService detection, INotificationService notifications)
{
	/// <summary>
	/// Any stored value under this key stops the offer. A new key would read as empty and offer
	/// again to every user.
	/// </summary>
	private const string AskedKey = "prereq.offered.v1";

	public async Task OfferAsync()
	{
		if (await store.GetAsync(AskedKey) is not null)
			return;
		PrerequisiteStatus status = detection.GetStatus();
		if (status.AllInstalled)
		{
			// Recording "not-needed" keeps later starts from running detection again.
			await store.SetAsync(AskedKey, "not-needed");
			return;
		}

		var missing = new List<string>();
		// Either missing architecture lists Visual C++ only once.
		if (!status.VcRedistX86Installed || !status.VcRedistX64Installed)
			missing.Add("Visual C++");
		if (!status.DirectXRuntimeInstalled)
			missing.Add("DirectX");

		// The answer is recorded either way, so a refusal is not asked again.
		bool yes = MessageModal.Confirm("آماده\u200Cسازی برای اجرای بازی\u200Cها",
			"برای اجرای بازی\u200Cها این موارد لازم است و روی این رایانه نیست: "
			+ string.Join("، ", missing) + ".\n"
			+ "اگر همین حالا یک\u200Cبار نصبشان کنیم، هنگام نصب بازی\u200Cها دیگر چیزی از آن\u200Cها دیده نمی\u200Cشود. "
			+ "(یک پرسش دسترسی مدیر ویندوز می\u200Cآید.)",
			"نصب همین حالا", "الان نه");
		// The answer is stored before installing, so a failed or interrupted install is not
		// offered again at start.
		await store.SetAsync(AskedKey, yes ? "accepted" : "declined");
		if (!yes) return;

		notifications.ShowInfo("پیش\u200Cنیازها", "در حال نصب " + string.Join(" و ", missing)
			+ "؛ چند دقیقه صبر کنید…");
		Result result = await detection.InstallMissingAsync();
		// Success needs both a good result and a fresh status check showing everything installed.
		notifications.ShowInfo("پیش\u200Cنیازها", result.IsSuccess && detection.GetStatus().AllInstalled
			? "پیش\u200Cنیازها نصب شد."
			: "نصب پیش\u200Cنیازها کامل نشد؛ از تنظیمات ← وضعیت سیستم دوباره امتحان کنید.");
	}
}
