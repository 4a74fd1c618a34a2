namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// An axis-aligned rectangle in screen coordinates.
/// </summary>
internal readonly record struct ScreenRectDiu(double Left, double Top, double Width, double Height)
{
    /// <summary>The sub-rectangle at fractional offsets (0..1) of this rectangle's size.</summary>
    public ScreenRectDiu Map(double fractionLeft, double fractionTop, double fractionWidth, double fractionHeight) =>
        new(Left + fractionLeft * Width, Top + fractionTop * Height, fractionWidth * Width, fractionHeight * Height);
}

/// <summary>
/// Where a window sits on screen: <see cref="Window"/> is the window rectangle; <see cref="Monitor"/> is the
/// rectangle of the monitor the window is on.
/// </summary>
internal readonly record struct WindowScreenPlacement(ScreenRectDiu Window, ScreenRectDiu Monitor);
