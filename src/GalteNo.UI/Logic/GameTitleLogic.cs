namespace GalteNo.UI;

/// <summary>
/// A game's two title lines: the Persian name first when the store gives one, else the library
/// title; the English name under it only when it says something the first line does not.
/// </summary>
public static class GameTitleLogic
{
    public static (string Primary, string? Secondary) Resolve(string? englishTitle, string? persianTitle, string contentTitle)
    {
        var primary = !string.IsNullOrWhiteSpace(persianTitle) ? persianTitle.Trim() : contentTitle.Trim();
        var english = !string.IsNullOrWhiteSpace(englishTitle) ? englishTitle.Trim() : contentTitle.Trim();
        return (primary, string.Equals(primary, english, StringComparison.OrdinalIgnoreCase) ? null : english);
    }
}
