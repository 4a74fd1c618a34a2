namespace GalteNo.UI;

/// <summary>Which bars of a day chart carry a label.</summary>
public static class ChartMath
{
    /// <summary>
    /// A week labels every day; a longer run labels every fifth day counted back from the last
    /// (today), so today always has its label.
    /// </summary>
    public static bool ShouldLabel(int index, int count) => count <= 7 || (count - 1 - index) % 5 == 0;
}
