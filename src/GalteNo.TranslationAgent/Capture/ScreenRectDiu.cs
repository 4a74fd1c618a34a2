namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// A rectangle in device-independent units.
/// </summary>
internal readonly record struct ScreenRectDiu(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Map a normalized rectangle (fractions in [0,1]) onto this rect.
    /// </summary>
    public ScreenRectDiu Map(double fractionLeft, double fractionTop, double fractionWidth, double fractionHeight) =>
        new(
            Left + fractionLeft * Width,
            Top + fractionTop * Height,
            fractionWidth * Width,
            fractionHeight * Height);
}
