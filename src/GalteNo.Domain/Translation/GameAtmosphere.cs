namespace GalteNo.Domain.Translation;

using System;

/// <summary>
/// What kind of game this window shows: a description and an optional short brief,
/// either written by the player or filled in automatically.
/// </summary>
public sealed record GameAtmosphere(
    string Description,
    string Brief,
    bool IsAuto,
    DateTime UpdatedUtc)
{
    /// <summary>
    /// Lengths count UTF-16 chars after whitespace is collapsed.
    /// </summary>
    public const int MaxDescriptionLength = 900;

    /// <summary>Limit for the short brief.</summary>
    public const int MaxBriefLength = 400;

    public string? Description { get; init; } = Description;
    public string? Brief { get; init; } = Brief;
    public bool IsAuto { get; init; } = IsAuto;
    public DateTime UpdatedUtc { get; init; } = UpdatedUtc;

    public bool HasBrief => !string.IsNullOrWhiteSpace(Brief);

    /// <summary>
    /// Returns null when both texts are empty after cleaning, so blank input never produces an
    /// atmosphere.
    /// </summary>
    public static GameAtmosphere? FromPlayer(string? description, string? brief, DateTime nowUtc)
    {
        string d = Clean(description, MaxDescriptionLength);
        string b = Clean(brief, MaxBriefLength);
        return d.Length == 0 && b.Length == 0 ? null : new GameAtmosphere(d, b, false, nowUtc);
    }

    public static string Clean(string? text, int max)
    {
        // Splitting on null separators breaks on any whitespace, so tabs and newlines become
        // single spaces.
        string collapsed = string.Join(' ', (text ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length <= max)
        {
            return collapsed;
        }

        // Prefer cutting at a word boundary when one lies near the end.
        string cut = collapsed[..max];
        int space = cut.LastIndexOf(' ');
        // Cuts at the last space only when it lies past 60% of max; with max 400 a space at 250 is
        // ignored and the text is cut mid-word at 400.
        return (space > max * 0.6 ? cut[..space] : cut).TrimEnd();
    }
}
