using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>Saved, displayable facts about an operation — either a package the user is waiting on, or one that stopped and needs the user.</summary>
public sealed record OperationFacts(Guid Id, int ContentId, string Title, string State, string? ErrorMessage);

/// <summary>A download that ended in an error and is still worth retrying.</summary>
public sealed record FailedDownload(int ContentId, string Title, string ErrorMessage);

/// <summary>Free space, sampled from the operating system, at the moment this screen is drawn.</summary>
public sealed record DiskFacts(string DriveLabel, double FreeMegabytes);

/// <summary>The pure rules behind the dashboard: how much attention each thing deserves and which games are worth suggesting. No operating-system call, no database and no clock.</summary>
public static class DashboardLogic
{
    /// <summary>
    /// States reported as a failed install. The match is exact and case-sensitive, so a state
    /// spelled any other way falls through to the checks below or is skipped.
    /// </summary>
    private static readonly HashSet<string> InstallErrorStates = new(StringComparer.Ordinal)
    {
        "MissingPart",
        "ArchiveInvalid",
        "InsufficientDiskSpace",
        "ExtractionFailed",
        "InstallerNotFound",
        "MountFailed",
        "InstallationFailed",
    };

    /// <summary>Below this much free space, the next download or install is likely to fail.</summary>
    public const double LowDiskMegabytes = 20_480;

    /// <summary>Below this, the machine is about to run out of room altogether.</summary>
    public const double CriticalDiskMegabytes = 5_120;

    /// <summary>The dashboard never shows more than this many items; the rest are counted as hidden.</summary>
    public const int MaxAttentionItems = 6;

    /// <summary>
    /// The boundaries are strict. Exactly 5,120 MB counts as Low, and exactly 20,480 MB counts as
    /// Ok.
    /// </summary>
    public static DiskLevel ClassifyDisk(double freeMegabytes) => freeMegabytes switch
    {
        < CriticalDiskMegabytes => DiskLevel.Critical,
        < LowDiskMegabytes => DiskLevel.Low,
        _ => DiskLevel.Ok,
    };

    /// <summary>
    /// Builds the attention list from facts already gathered. Only the first <paramref name="maxItems"/>
    /// of them are returned; <see cref="AttentionList.HiddenCount"/> says how many were left out.
    /// Both <paramref name="missingExecutables"/> and <paramref name="newerVersions"/> carry only the
    /// content id and title.
    /// </summary>
    public static AttentionList BuildAttention(
        IEnumerable<OperationFacts> operations,
        IEnumerable<(int ContentId, string Title)> missingExecutables,
        IEnumerable<FailedDownload> failedDownloads,
        IEnumerable<DiskFacts> disks,
        IEnumerable<(int ContentId, string Title, string NewerVersion)>? newerVersions = null,
        int maxItems = MaxAttentionItems)
    {
        var items = new List<AttentionItem>();

        // An operation whose state matches none of these branches adds no item.
        foreach (var operation in operations)
        {
            // A package that could not be installed and one whose installer was started but not
            // finished are reported differently: the first needs fixing, the second waits for the
            // user. A package waiting to be installed says so as well.
            if (InstallErrorStates.Contains(operation.State))
            {
                items.Add(new AttentionItem(
                    AttentionKind.InstallFailed,
                    operation.ContentId,
                    operation.Title,
                    "نصب متوقف شد" + (string.IsNullOrWhiteSpace(operation.ErrorMessage) ? "." : ": " + operation.ErrorMessage),
                    Severity: 1,
                    OperationId: operation.Id));
            }
            else if (operation.State == "ManualInstallationPending")
            {
                items.Add(new AttentionItem(
                    AttentionKind.ManualInstall,
                    operation.ContentId,
                    operation.Title,
                    "نصب‌کننده اجرا شد؛ نصب را کامل کنید یا فایل اجرایی را مشخص کنید.",
                    Severity: 1,
                    OperationId: operation.Id));
            }
            else if (operation.State == "ExecutableNotFound")
            {
                items.Add(new AttentionItem(
                    AttentionKind.ExecutableMissing,
                    operation.ContentId,
                    operation.Title,
                    "فایل اجرایی بازی پیدا نشد.",
                    Severity: 1,
                    OperationId: operation.Id));
            }
            else if (operation.State is "WaitingForInstall" or "ReadyForManualInstall")
            {
                items.Add(new AttentionItem(
                    AttentionKind.ReadyToInstall,
                    operation.ContentId,
                    operation.Title,
                    "فایل‌ها آماده‌ی نصب هستند.",
                    Severity: 0,
                    OperationId: operation.Id));
            }
        }

        // The same game can also be reported through an ExecutableNotFound operation. When it is,
        // the grouping below keeps only the item tied to that operation.
        foreach (var (contentId, title) in missingExecutables)
        {
            items.Add(new AttentionItem(
                AttentionKind.ExecutableMissing,
                contentId,
                title,
                "فایل اجرایی این بازی دیگر در مسیر ثبت‌شده نیست.",
                Severity: 1));
        }

        foreach (var failed in failedDownloads)
        {
            items.Add(new AttentionItem(
                AttentionKind.DownloadFailed,
                failed.ContentId,
                failed.Title,
                "دانلود با خطا متوقف شد" + (string.IsNullOrWhiteSpace(failed.ErrorMessage) ? "." : ": " + failed.ErrorMessage),
                Severity: 1));
        }

        // A null list of newer versions is treated as an empty one.
        foreach (var (contentId, title, newerVersion) in newerVersions ?? Array.Empty<(int ContentId, string Title, string NewerVersion)>())
        {
            items.Add(new AttentionItem(
                AttentionKind.NewVersion,
                contentId,
                title,
                "نسخه‌ی تازه در سایت: " + newerVersion,
                Severity: 0));
        }

        foreach (var disk in disks)
        {
            // A drive that is not low or critical adds nothing. Critical drives rank above every
            // other item, since they are the only ones with severity 2.
            var level = ClassifyDisk(disk.FreeMegabytes);
            if (level == DiskLevel.Ok) continue;
            // Disk items have no game, so content id 0 is used and the drive label takes the place
            // of the title.
            items.Add(new AttentionItem(
                AttentionKind.LowDisk,
                0,
                disk.DriveLabel,
                level == DiskLevel.Critical
                    ? "فضای آزاد بسیار کم است؛ دانلود و نصب بعدی ممکن است شکست بخورد."
                    : "فضای آزاد رو به پایان است.",
                Severity: level == DiskLevel.Critical ? 2 : 1));
        }

        // One item per kind and game (per drive for disk space), preferring the one tied to an
        // operation. Then more severe first; within a severity, by kind and then title, so the
        // same items appear in the same order on every draw.
        var ordered = items
            .GroupBy(item => (item.Kind, item.ContentId, item.Kind == AttentionKind.LowDisk ? item.Title : string.Empty))
            .Select(group => group.OrderByDescending(item => item.OperationId.HasValue).First())
            .OrderByDescending(item => item.Severity)
            .ThenBy(item => item.Kind)
            .ThenBy(item => item.Title, StringComparer.CurrentCulture)
            .ToList();

        // Everything past maxItems is only counted, never returned. Example: 9 distinct items with
        // maxItems 6 give 6 items and HiddenCount 3. Math.Max keeps the count at 0 when there are
        // fewer items than the limit, or when maxItems is larger than the list.
        return new AttentionList(ordered.Take(maxItems).ToList(), Math.Max(0, ordered.Count - maxItems));
    }

    /// <summary>
    /// Suggests games the user may want, from the platforms and features the games they already own
    /// have in common. The result is computed here from the given lists.
    /// </summary>
    public static IReadOnlyList<ContentSummary> Recommend(
        IReadOnlyCollection<ContentSummary> owned,
        IEnumerable<ContentSummary> catalogue,
        int max)
    {
        // With nothing owned, no weights can be built, so no suggestions are made. A max of zero
        // or less also gives an empty list.
        if (owned.Count == 0 || max <= 0) return Array.Empty<ContentSummary>();

        var ownedIds = owned.Select(o => o.Id).ToHashSet();
        // The weight of a platform is the number of owned games listing it, with each game counted
        // once however often it lists the platform.
        var platformWeight = owned.SelectMany(o => o.Platforms.Distinct(StringComparer.OrdinalIgnoreCase))
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var featureWeight = owned.SelectMany(o => o.Features.Distinct(StringComparer.OrdinalIgnoreCase))
            .GroupBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Only games the user does not own and that share at least one platform or feature are
        // kept. Ties go to the newer release, with no year sorted as 0 so it comes last, and then
        // to the lower id, so the order does not change between draws.
        return catalogue
            .Where(c => c.IsGame && !ownedIds.Contains(c.Id))
            .Select(c => (Content: c, Score: Score(c, platformWeight, featureWeight)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Content.ReleaseYear ?? 0)
            .ThenBy(x => x.Content.Id)
            .Take(max)
            .Select(x => x.Content)
            .ToList();
    }

    /// <summary>
    /// Each shared platform adds the number of owned games that have it, and each shared feature
    /// adds twice that number. Example: 3 owned games on one platform and 2 sharing one feature
    /// give a candidate with both a score of 3 + 2×2 = 7.
    /// </summary>
    private static int Score(
        ContentSummary candidate,
        Dictionary<string, int> platforms,
        Dictionary<string, int> features)
    {
        var score = 0;
        // Distinct stops a platform or feature listed twice on the candidate from being counted
        // twice. Matching ignores case, as the weight dictionaries do.
        foreach (var platform in candidate.Platforms.Distinct(StringComparer.OrdinalIgnoreCase))
            if (platforms.TryGetValue(platform, out var w)) score += w;
        foreach (var feature in candidate.Features.Distinct(StringComparer.OrdinalIgnoreCase))
            if (features.TryGetValue(feature, out var w)) score += 2 * w;
        return score;
    }
}
