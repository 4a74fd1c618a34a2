using System.Runtime.Versioning;
using GalteNo.Api;
using GalteNo.Common;
using GalteNo.Download;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// وضعیت وب یک بازی در صفحهٔ بازی‌های من — همان حباب‌های اپّ ویندوز — برای نقشهٔ پل.
/// </summary>
public sealed record GameWebState(
    int ContentId,
    string Title,
    string State,
    string? Version,
    bool CanPlay,
    bool CanPlayTranslated,
    bool CanInstall,
    bool UpdateAvailable = false,
    string? LatestVersion = null,
    int PlayedMinutes = 0,
    DateTime? LastPlayedAtUtc = null,
    int? DownloadPercent = null,
    string? BoxTitle = null);

/// <summary>
/// بازتاب محض <see cref="MyGamesLogic"/> به صورت DTO قابل سریال‌سازی به JSON — بدون Windows Forms،
/// برای تست و استفادهٔ پل مشترک وب/ویندوز.
/// </summary>
public static class GameWebStateLogic
{
    /// <summary>÷۲٫۷.۷: اگر <paramref name="update"/> به‌روزرسانی موجودی را گزارش کند،
    /// برای همهٔ وضعیت‌ها جز «none» و «downloading» حبابِ <c>update</c> روشن می‌شود تا پوستهٔ وب با
    /// حبابِ کارت (UpdateBadge) و دکمهٔ «به‌روزرسانی» هماهنگ باشد.</summary>
    public static GameWebState From(
        GameFacts facts,
        string? installedVersion,
        string? downloadedVersion,
        bool installOperationAvailable,
        bool translationBusy,
        UpdateAwareness.Result? update = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var build = Build(facts, installedVersion, downloadedVersion, installOperationAvailable, translationBusy);
        // ÷۲٫۷.۸.۱: گزارش «موجود است» برای همهٔ حالت‌ها جز «none» و «downloading» نگاشت می‌شود
        // تا پوستهٔ وب با حبابِ کارت (UpdateBadge) و دکمهٔ «به‌روزرسانی» هماهنگ باشد.
        var applyUpdate = update is { Available: true } && build.State is not ("none" or "downloading");
        // The update flag is applied after the badge switch so every state keeps its own version;
        // "none" and "downloading" never show an update even when one is reported.
        return applyUpdate
            ? build with { UpdateAvailable = true, LatestVersion = Clean(update!.LatestTitle) }
            : build;
    }

    /// <summary>
    /// Running, installing and missing states disable every action; only installed or external
    /// games can be played.
    /// </summary>
    private static GameWebState Build(
        GameFacts facts,
        string? installedVersion,
        string? downloadedVersion,
        bool installOperationAvailable,
        bool translationBusy)
    {
        // The badge decides the web state; version, play, translate and install flags then follow
        // only from that badge and the passed flags.
        var badge = MyGamesLogic.BadgeFor(facts);
        return badge switch
        {
            GameBadge.Running => new GameWebState(
                facts.ContentId, facts.Title, "running", Clean(installedVersion), false, false, false),

            // ÷۲٫۷.۶: در حینِ «در حال نصب» نسخهٔ فایل‌های دانلود شده را نشان بده (گام ۲)
            GameBadge.Installing => new GameWebState(
                facts.ContentId, facts.Title, "installing", Clean(downloadedVersion), false, false, false),

            // ÷۲٫۷.۶: فایل بازی به هر دلیلی از دیسک رفته — «فایل نیست» (گام ۲)
            GameBadge.MissingFile => new GameWebState(
                facts.ContentId, facts.Title, "missing", Clean(installedVersion), false, false, false),

            // نصب‌شده و خارجی: هر دو «نصب شده».
            GameBadge.Installed or GameBadge.External => new GameWebState(
                facts.ContentId, facts.Title, "installed", Clean(installedVersion),
                CanPlay: true, CanInstall: false,
                // ÷۲٫۶ دکمهٔ «ترجمه» بازی نصب‌شده فقط وقتی فعال است که جلسهٔ ترجمه‌ای در جریان نباشد.
                CanPlayTranslated: !translationBusy),

            GameBadge.ReadyToInstall => new GameWebState(
                facts.ContentId, facts.Title, "downloaded", Clean(downloadedVersion),
                CanPlay: false, CanPlayTranslated: false, CanInstall: installOperationAvailable),

            GameBadge.DownloadedOnly => new GameWebState(
                facts.ContentId, facts.Title, "downloaded", Clean(downloadedVersion),
                CanPlay: false, CanPlayTranslated: false, CanInstall: installOperationAvailable),

            GameBadge.Downloading => new GameWebState(
                facts.ContentId, facts.Title, "downloading", Version: null,
                CanPlay: false, CanPlayTranslated: false, CanInstall: false),

            _ => new GameWebState(
                facts.ContentId, facts.Title, "none", Version: null,
                CanPlay: false, CanPlayTranslated: false, CanInstall: false),
        };
    }

    /// <summary>نسخه می‌تواند خالی باشد (آماده ولی بدون نسخهٔ ثبت‌شده) — تهی به جای خالی.</summary>
    private static string? Clean(string? version) => string.IsNullOrWhiteSpace(version) ? null : version.Trim();
}

/// <summary>ساختن <see cref="GameWebState"/> هر بازی از حالت زندهٔ اپ ویندوز (کتابخانه، عملیات‌های نصب
/// جاری، کارهای دانلودِ جاری، نصب‌شده‌ها) و شروع نصب از فایل‌های آماده.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class GameWebStateService : IGameWebStateService
{
    private readonly ILibraryService _library;
    private readonly IPlaySessionService _playSessions;
    private readonly IGameLifecycleService _lifecycle;
    private readonly IDownloadManagerService _downloads;
    private readonly IInstalledGameStateChecker _stateChecker;
    private readonly ITranslationSessionService _translation;
    private readonly IGameUpdateService _updates;

    public GameWebStateService(
        ILibraryService library,
        IPlaySessionService playSessions,
        IGameLifecycleService lifecycle,
        IDownloadManagerService downloads,
        IInstalledGameStateChecker stateChecker,
        ITranslationSessionService translation,
        IGameUpdateService updates)
    {
        _library = library;
        _playSessions = playSessions;
        _lifecycle = lifecycle;
        _downloads = downloads;
        _stateChecker = stateChecker;
        _translation = translation;
        _updates = updates;
    }

    /// <summary>
    /// Returns the first non-blank text, trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstText(params string?[] texts) =>
        texts.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim();

    /// <summary>درصد دانلود: بایت‌های کامل ÷ کل بایت‌ها. اگر حجم کل نامعلوم باشد → تهی
    /// (نوار نمایش داده نمی‌شود، نه ۰٪).</summary>
    internal static int? DownloadPercentOf(IEnumerable<(long Completed, long Total)> tasks)
    {
        // The sequence is materialized once because it is enumerated twice, once for totals and
        // once for completed bytes.
        var list = tasks.ToList();
        var totalBytes = list.Sum(t => t.Total);
        // No tasks gives null, not 0%, so no progress bar is drawn.
        if (list.Count == 0)
        {
            return null;
        }

        // A total of zero or less means the size is unknown, so null is returned. Example: 300 of
        // 1200 bytes gives 25.
        if (totalBytes > 0)
        {
            // The clamp keeps a completed count above the total, or a negative one, inside 0 to
            // 100.
            return (int)Math.Clamp(list.Sum(t => t.Completed) * 100 / totalBytes, 0, 100);
        }
        return null;
    }

    /// <remarks>دید به‌روزرسانی این بازی: کش آخرین نسخه با مهلت کوتاه تازه می‌شود، سپس نسخهٔ نصب‌شده و
    /// عنوان‌های بستهٔ نصب‌شده/دانلودشده با آخرین نسخهٔ کش‌شده سنجیده می‌شوند.</remarks>
    private async Task<UpdateAwareness.Result> EvaluateUpdateAsync(
        int contentId, LibraryItem? item, string? installedVersion, CancellationToken cancellationToken)
    {
        // Items with no installed game and no completed parts have nothing to compare, so no
        // refresh is started.
        if (item is null || contentId <= 0 || (item.InstalledGame is null && item.CompletedPartsCount == 0))
        {
            return UpdateAwareness.Result.None;
        }

        // نرم و کرانه‌دار: اگر مهلت تمام شد، تازه‌سازی در پس‌زمینه ادامه می‌یابد
        // و کش همان‌طور که هست خوانده می‌شود.
        await Task.WhenAny(
            _updates.RefreshAsync(new[] { contentId }, force: false, CancellationToken.None),
            Task.Delay(TimeSpan.FromMilliseconds(2500), cancellationToken)).ConfigureAwait(false);
        // The refresh runs with CancellationToken.None so a timed-out wait leaves it running; the
        // cache is read either way, fresh or stale.
        var cached = await _updates.GetCachedLatestAsync(new[] { contentId }, cancellationToken)
            .ConfigureAwait(false);
        // The installed version and the installed and downloaded box titles are all offered as
        // candidates; null entries may be added and are passed on as they are.
        var candidates = new List<string>();
        {
            candidates.Add(installedVersion);
            candidates.Add(item.InstalledGame?.SourceBoxTitle);
            candidates.AddRange(item.DownloadedBoxTitles ?? []);
        }

        return UpdateAwareness.Evaluate(candidates, cached.GetValueOrDefault(contentId));
    }

    public async Task<GalteNo.Common.Results.Result> StartInstallAsync(
        int contentId, CancellationToken cancellationToken = default)
    {
        var items = await _library.GetLibraryAsync(cancellationToken).ConfigureAwait(false);
        var item = items.FirstOrDefault(i => i.ContentId == contentId);
        // Installing fails when the item is absent, already installed, or has neither a pending
        // install operation nor any completed parts.
        if (item is null || item.InstalledGame is not null || (!item.ReadyForManualInstallOperationId.HasValue && item.CompletedPartsCount == 0))
        {
            return GalteNo.Common.Results.Result.Failure(new GalteNo.Common.Results.Error(
                "GameWeb.NothingToInstall", "برای این بازی فایل آماده‌ی نصبی پیدا نشد."));
        }
        // عملیات نصبِ موجود را ادامه بده؛ در غیر این صورت از بسته‌های دانلودشده نصب کن.
        return item.ReadyForManualInstallOperationId is { } operationId
            ? await _lifecycle.StartInstallAsync(operationId, cancellationToken).ConfigureAwait(false)
            : await _lifecycle.InstallFromDownloadAsync(contentId, null, cancellationToken).ConfigureAwait(false);
    }
}
