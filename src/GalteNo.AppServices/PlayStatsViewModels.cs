using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Translation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>Aggregate playtime shown by the report (across every installed game).</summary>
public sealed record PlayRangeSummary(double TotalSeconds, int SessionCount, int LongestSessionSeconds);

/// <summary>Per-game playtime shown on the Library detail panel.</summary>
public sealed record GamePlaytime(int ContentId, long TotalSeconds, int SessionCount, DateTime? LastStartedAtUtc)
{
    /// <summary>The total as a <see cref="TimeSpan"/>, for the duration formatter.</summary>
    public TimeSpan Total => TimeSpan.FromSeconds(TotalSeconds);
}

/// <summary>One game's glossary (character/place names), shown in Library → Glossary.</summary>
public sealed record GameGlossaryInfo(int ContentId, string Title, int EntryCount)
{
    /// <summary>The current word count, driving the “X words” chip.</summary>
    public string Summary => $"{EntryCount:N0} واژه";
}

/// <summary>One game's cached translations, shown in Library → Cache.</summary>
public sealed record GameCacheInfo(int ContentId, string Title, int EntryCount, long SizeBytes, DateTime? LastUpdatedUtc)
{
    /// <summary>The current summary line — entry count and size — driving the Cache page chip.</summary>
    public string Summary => $"{EntryCount:N0} ترجمه · {FormatSize(SizeBytes)}";

    /// <summary>
    /// Binary units: 512 gives "512 B", 2048 gives "2 KB", 3,145,728 gives "3.0 MB"; KB has no
    /// decimals, MB one.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
        _ => $"{bytes / (1024.0 * 1024.0):F1} MB",
    };
}

/// <summary>One game's saved capture region, shown on the manage-capture-area dialog.</summary>
public sealed record SavedCaptureRegion(
    int ContentId,
    string Title,
    NormalizedCaptureRegion Region,
    DateTime? ConfiguredAtUtc,
    CaptureAreas? Areas = null)
{
    /// <summary>A compact summary of the saved area, for the overlay row.</summary>
    public string Summary
    {
        get
        {
            // Region values are fractions of the window, so P0 renders 0.5 as "50%".
            string basic = $"{Region.Width:P0} × {Region.Height:P0} از {Region.Left:P0}، {Region.Top:P0}";
            // Only the basic line is shown for whole-window captures or when no mask is needed.
            if (Areas is null || Areas.IsWholeWindow || !Areas.RequiresMask) return basic;
            var parts = new List<string>();
            // A single include area is already described by the basic line, so the count appears
            // only for two or more.
            if (Areas.Includes.Count > 1) parts.Add($"{Areas.Includes.Count} ناحیه‌ی خواندن");
            if (Areas.Excludes.Count > 0) parts.Add($"{Areas.Excludes.Count} ناحیه‌ی نادیده‌گرفته‌شده");
            // If the mask is required but there is one include area and no excludes, the parts
            // list is empty and the line ends with a bare dash.
            return $"{basic} — {string.Join(" و ", parts)}";
        }
    }
}
