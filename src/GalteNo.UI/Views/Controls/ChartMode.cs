namespace GalteNo.UI.Views.Controls;

/// <summary>How a chart draws its values.</summary>
public enum ChartMode
{
    /// <summary>
    /// Bars is 0, so an unset ChartMode draws bars.
    /// </summary>
    Bars,
    Line,
}
