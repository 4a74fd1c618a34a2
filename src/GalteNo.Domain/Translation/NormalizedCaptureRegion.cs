using System.Text.Json.Serialization;

namespace GalteNo.Domain.Translation;

/// <summary>
/// A sub-rectangle of the live page image, all four values in the 0..1 range (fractions of the
/// rendered image), so a layout survives a app restart and re-renders the same way.
/// Name and Disabled are metadata beyond the geometry and are serialized only when
/// non-default; identity comparisons go through Geometry so a rename or toggle never reads as
/// a layout change.
/// </summary>
public sealed record NormalizedCaptureRegion(
    double Left,
    double Top,
    double Width,
    double Height)
{
    /// <summary>
    /// The whole page — a valid region that captures everything.
    /// </summary>
    public static NormalizedCaptureRegion Full { get; } = new(0, 0, 1, 1);

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("disabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Disabled { get; init; }

    /// <summary>The geometry alone — Name/Disabled cleared — for identity comparisons.</summary>
    [JsonIgnore]
    public NormalizedCaptureRegion Geometry => this with { Name = null, Disabled = false };

    /// <summary>
    /// Overrides the record's generated member list so doubles print with the invariant culture,
    /// e.g. 0.5 never appears as "0,5".
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(System.FormattableString.Invariant(
            $"Left = {Left}, Top = {Top}, Width = {Width}, Height = {Height}, Name = {Name}, Disabled = {Disabled}"));
        return true;
    }

    /// <summary>
    /// Uses &lt;= and &gt;= so values slightly past the edges still count as the whole page.
    /// </summary>
    public bool IsFull => Left <= 0 && Top <= 0 && Width >= 1 && Height >= 1;

    /// <summary>
    /// Builds a normalized region spanning two input corners in any drag direction, clamping
    /// both corners into the 0..1 range so an off-image drag still produces a valid region.
    /// </summary>
    public static NormalizedCaptureRegion FromCorners(double x1, double y1, double x2, double y2)
    {
        var left = Math.Clamp(Math.Min(x1, x2), 0d, 1d);
        var top = Math.Clamp(Math.Min(y1, y2), 0d, 1d);
        var right = Math.Clamp(Math.Max(x1, x2), 0d, 1d);
        var bottom = Math.Clamp(Math.Max(y1, y2), 0d, 1d);
        // Clamping each corner before subtracting keeps width and height non-negative and the
        // region inside the page; a zero-size drag gives zero width or height.
        return new NormalizedCaptureRegion(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Resolves the normalized fractions to pixel values on a content image of the given pixel
    /// size: left/top are clamped into 0..(size-1), width/height to at least 1px and never past
    /// the opposite edge.
    /// </summary>
    public (int X, int Y, int Width, int Height) ToPixels(int contentWidth, int contentHeight)
    {
        // Clamping to size-1 leaves at least one pixel for the width clamp, e.g. Left 1.0 on 800px
        // gives x 799, width 1.
        var x = Math.Clamp((int)Math.Round(Left * contentWidth), 0, Math.Max(0, contentWidth - 1));
        var y = Math.Clamp((int)Math.Round(Top * contentHeight), 0, Math.Max(0, contentHeight - 1));
        // Assumes positive content sizes: with a width of 0 the upper bound 0 is below the lower
        // bound 1 and Math.Clamp throws.
        var width = Math.Clamp((int)Math.Round(Width * contentWidth), 1, contentWidth - x);
        var height = Math.Clamp((int)Math.Round(Height * contentHeight), 1, contentHeight - y);
        return (x, y, width, height);
    }
}
