/*
 * Builds the hover strings for a DashboardGame: a Persian title, an install or download line and a
 * play-time line, each of which is empty when there is nothing to show.
 */
using System.Text.RegularExpressions;
using GalteNo.Common.Formatting;

namespace GalteNo.AppServices;

/// <summary>
/// The lines the library cover shows on hover. Platform tags are not genres and are dropped rather than
/// shown as a genre they are not.
/// </summary>
public static class GameHoverText
{
    /// <summary>
    /// Matches only a whole string, ignoring case, with a 100 ms limit that throws
    /// RegexMatchTimeoutException if exceeded.
    /// </summary>
    private static readonly Regex NotAGenre = new(@"^(کامپیوتر|pc|windows|android|اندروید|موبایل|playstation|xbox)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Trims before matching, so " PC " is treated as a platform.
    /// </summary>
    public static bool IsRealGenre(string genre) => !NotAGenre.IsMatch(genre.Trim());

    /// <summary>
    /// Empty when the Persian name is blank or equals the original title, ignoring case and
    /// surrounding spaces.
    /// </summary>
    public static string PersianTitle(DashboardGame game) =>
        !string.IsNullOrWhiteSpace(game.PersianName) && !string.Equals(game.PersianName.Trim(), game.OriginalTitle?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? game.PersianName.Trim()
            : string.Empty;

    public static string InstallLine(DashboardGame game, DateTime nowLocal)
    {
        // Install time comes first; otherwise the added time is shown, labelled by install state.
        if (game.IsInstalled && game.InstalledAtUtc is { } installed)
            return "نصب\u200Cشده: " + PersianFormat.Relative(installed.ToLocalTime(), nowLocal);
        if (game.AddedAtUtc is { } added)
            return (game.IsInstalled ? "نصب\u200Cشده: " : "دانلودشده: ") + PersianFormat.Relative(added.ToLocalTime(), nowLocal);
        return string.Empty;
    }

    public static string PlayLine(DashboardGame game)
    {
        // Returns empty only when the game is not installed, was never added and has under a
        // minute of play; otherwise less than a minute shows the not-yet-played text.
        if (!game.IsInstalled && !game.AddedAtUtc.HasValue && game.TotalPlayed < TimeSpan.FromMinutes(1)) return string.Empty;
        return game.TotalPlayed >= TimeSpan.FromMinutes(1) ? "زمان بازی: " + PersianFormat.Duration(game.TotalPlayed) : "هنوز بازی نشده";
    }
}
