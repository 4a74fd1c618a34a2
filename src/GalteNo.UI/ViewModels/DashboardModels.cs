using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>One summary card in the dashboard stats row.</summary>
public sealed record StatCardViewModel(
    string Title,
    string Value,
    string Caption,
    SymbolRegular Icon);

/// <summary>The dashboard stats row: its summary cards.</summary>
public sealed record StatsRowViewModel(IReadOnlyList<StatCardViewModel> Cards);

/// <summary>
/// One of the dashboard's "continue playing" cards.
/// </summary>
public sealed class ContinuePlayingViewModel
{
    public ContinuePlayingViewModel(DashboardGameCardViewModel card, string lastPlayedText, string totalText)
    {
        Card = card;
        LastPlayedText = lastPlayedText;
        TotalText = totalText;
    }

    public DashboardGameCardViewModel Card { get; }

    /// <summary>When the game was last played, shown under the card.</summary>
    public string LastPlayedText { get; }

    /// <summary>Total play time shown with the card.</summary>
    public string TotalText { get; }
}

/// <summary>One row of the "most played" ranking.</summary>
/// <param name="Card">The game tile — timed games first (most→least), then untimed games.</param>
/// <param name="Fraction">Bar width relative to the most-played entry (0–1).</param>
/// <param name="TimeText">Play time or "بدون زمان" for an untimed game.</param>
/// <param name="Rank">1-based position among the timed entries; 0 for untimed rows.</param>
public sealed class MostPlayedItemViewModel
{
    public MostPlayedItemViewModel(DashboardGameCardViewModel card, double fraction, string timeText, int rank = 0)
    {
        Card = card;
        // A rank of 0 or below gives empty text, which is how untimed rows get no rank label.
        RankText = rank > 0 ? Common.Formatting.PersianFormat.Number(rank) : string.Empty;
        // The fraction is clamped to 0–1 so the bar never has a negative width or runs past the
        // 220-pixel maximum.
        Fraction = Math.Clamp(fraction, 0, 1);
        TimeText = timeText;
    }

    public DashboardGameCardViewModel Card { get; }

    /// <summary>Ranking label; empty for untimed rows (they have no rank).</summary>
    public string RankText { get; }

    public double Fraction { get; }

    /// <summary>Bar width in device-independent pixels.</summary>
    public double BarWidth => Fraction * 220;

    public string TimeText { get; }
}
