namespace GalteNo.UI;

/// <summary>The number a badge shows: nothing for zero, and "99+" past 99.</summary>
public static class BadgeLogic
{
    public static string Text(int count) => count <= 0 ? string.Empty : count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
