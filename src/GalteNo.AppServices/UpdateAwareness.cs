// "Is there a newer build of a game than the newest one in the local library?" —
// a pure comparison, so the versions that decide the banner are unit-testable.
//
// Versions are compared by title. And the newest box is rarely THE BOX: DLCs and
// patches live in the same catalogue, and their version can be higher than
// anything the game itself has shipped, so only game boxes count.
using System.Text.RegularExpressions;
using GalteNo.Domain.Content;
using GalteNo.Domain.Enums;

namespace GalteNo.AppServices;

public static class UpdateAwareness
{
    // "v…" — as in "Earth & Moon [v4.00]", "RimWorld [v15 - Build 4618 Patch]",
    // "NieR: Automata Game of the YoRHa Edition [v1.2.2712+Edge-of-Eternity]" —
    // plus loose "Build 8966" and "Version 1.1" spellings. Separators around the
    // number change, the "v"/"build"/"version" marker does not.
    private static readonly Regex VersionPattern = new(
        @"(?:\bv|\bbuild\s*|\bversion\s*)(\d+(?:\.\d+)*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A title that is nothing but a number is read as a version as a whole.
    private static readonly Regex BareNumber = new(
        @"^(\d+(?:\.\d+)*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Extracts a comparable version from a catalogue title, or null when there is
    /// none. The leading number becomes a <see cref="Version"/> (major.minor is
    /// needed; missing parts count as zero).
    /// </summary>
    public static Version? ParseVersion(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // A title that is only a number, such as "1.2", has no marker, so it is tried whole before
        // the marker pattern.
        var bare = BareNumber.Match(title.Trim());
        // Only the first marker match counts, so "v1.2 Build 4618" yields 1.2, not 4618.
        var match = bare.Success ? bare : VersionPattern.Match(title);
        if (!match.Success)
        {
            return null;
        }

        // Version takes int components, so larger components are clamped.
        var parts = match.Groups[1].Value.Split('.')
            .Select(p => long.TryParse(p, out var n) ? n : 0L)
            .Take(4)
            .Select(n => (int)Math.Min(n, int.MaxValue))
            .ToList();

        // Version's constructor wants at least major.minor.
        while (parts.Count < 2)
        {
            parts.Add(0);
        }

        // parts always has at least two entries here; at most four survive the Take, so
        // "1.2.3.4.5" becomes 1.2.3.4.
        return new Version(parts[0], parts.Count > 1 ? parts[1] : 0,
            parts.Count > 2 ? parts[2] : 0, parts.Count > 3 ? parts[3] : 0);
    }

    /// <summary>
    /// True for a downloadable box that is a game rather than a DLC, a patch, a
    /// language pack or a trainer — the only kind of box a player's own build
    /// (or lack of one) is measured against.
    /// </summary>
    public static bool IsGameBox(DownloadBox box)
    {
        ArgumentNullException.ThrowIfNull(box);
        // Only the game's own builds (main, subtitled, dubbed) can be game boxes; an untyped box is
        // never counted, whatever its title says.
        return box.BoxType is DownloadBoxType.Default or DownloadBoxType.Subtitle or DownloadBoxType.Dubbed
               && !NotAGameBox.IsMatch(box.Title);
    }

    /// <summary>
    /// The newest game box in a downloads listing, or null when none of the listing
    /// carries a comparable version.
    /// </summary>
    public static string? LatestBoxTitle(IEnumerable<DownloadBox> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        // Boxes with no parseable version are dropped rather than sorted as oldest, so an
        // unversioned box never wins. An empty or all-unversioned listing gives null.
        return boxes.Where(IsGameBox)
            .Select(b => (b.Title, Version: ParseVersion(b.Title)))
            .Where(x => x.Version is not null)
            .OrderByDescending(x => x.Version)
            .Select(x => x.Title)
            .FirstOrDefault();
    }

    /// <summary>DLC, update, language pack or trainer — content that belongs to a game box, not a game.</summary>
    private static readonly Regex NotAGameBox = new(
        @"farsi|persian|dub|subtitle|patch|trainer|crack|dlc|فارسی|دوبله|زیرنویس|پچ",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <param name="Available">True when the catalogue carries something newer than the local library.</param>
    /// <param name="LatestTitle">The newest catalogue title.</param>
    /// <param name="LocalTitle">The local title it is compared against (the newest local one).</param>
    public sealed record Result(bool Available, string? LatestTitle, string? LocalTitle)
    {
        public static Result None { get; } = new(false, null, null);
    }

    /// <summary>
    /// Available when the latest catalogue title carries a version strictly newer
    /// than the newest comparable local library title's. Unparseable on either side
    /// proves nothing and reports nothing.
    /// </summary>
    public static Result Evaluate(IEnumerable<string> localTitles, string? latestTitle)
    {
        ArgumentNullException.ThrowIfNull(localTitles);

        // Parsed before the local titles, so an unparseable latest title still yields a Result
        // whose LocalTitle shows what was found locally.
        var Latest = ParseVersion(latestTitle);
        var local = localTitles.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => (Title: t, Version: ParseVersion(t)))
            .Where(x => x.Version is not null)
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();

        // Either side missing means nothing can be proven newer. Each title is still reported when
        // its own side parsed, so callers can show what was seen.
        if (Latest is null || local.Version is null)
        {
            return new Result(false, Latest is null ? null : latestTitle, local.Version is null ? null : local.Title);
        }

        return new Result(Latest > local.Version, latestTitle, local.Title);
    }
}
