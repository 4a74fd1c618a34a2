using System.Windows;
using System.Windows.Controls;

namespace GalteNo.UI.Views.Controls;

// Wraps equally-sized cells into as many whole columns as the width allows, spreading the spare
// width around them so both the left and right side of each row line up with the panel edges.
// Cells all share one grid, so a card that measures taller (its text block appears once its
// screenshot has loaded) grows every cell — the rows never mix heights.
public sealed class JustifiedWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        var cell = MeasureCells();
        // With no children or zero-width cells there is no column count to divide by, so the panel
        // takes no space.
        if (InternalChildren.Count == 0 || cell.Width <= 0)
        {
            return new Size(0, 0);
        }

        // A wrapping host measures into infinite width — fall back to the natural one-row width
        // so the panel never sizes itself to infinity.
        var available = double.IsInfinity(availableSize.Width)
            ? cell.Width * InternalChildren.Count
            : availableSize.Width;
        var columns = Columns(available, cell.Width);
        // Rows round up so a partly filled last row still gets its height.
        var rows = (int)Math.Ceiling(InternalChildren.Count / (double)columns);
        // Finite width is claimed in full so the spare space is available to spread in arrange.
        return new Size(double.IsInfinity(availableSize.Width) ? columns * cell.Width : availableSize.Width, rows * cell.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cell = MeasureCells();
        if (InternalChildren.Count == 0 || cell.Width <= 0)
        {
            return finalSize;
        }

        var columns = Columns(finalSize.Width, cell.Width);
        // Spare width is split into columns + 1 equal gaps, one at each edge and between cells:
        // 1000 wide with 300 cells gives 3 columns and gaps of 25.
        var gap = Math.Max(0, (finalSize.Width - columns * cell.Width) / (columns + 1));
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var column = i % columns;
            var row = i / columns;
            InternalChildren[i].Arrange(new Rect(
                gap + column * (cell.Width + gap),
                row * cell.Height,
                cell.Width,
                cell.Height));
        }

        return finalSize;
    }

    /// <summary>
    /// At least one column, so a panel narrower than a cell still lays out one card per row,
    /// overflowing.
    /// </summary>
    private static int Columns(double width, double cellWidth) =>
        Math.Max(1, (int)Math.Floor(width / cellWidth));

    // Every cell gets one grid cell sized to the largest child, so a card that grows (its text
    // block appears once its screenshot has loaded) grows every cell.
    private Size MeasureCells()
    {
        double cellWidth = 0;
        double cellHeight = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Children measure unconstrained so each reports its natural size, not one squeezed by
            // the panel.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            cellWidth = Math.Max(cellWidth, child.DesiredSize.Width);
            cellHeight = Math.Max(cellHeight, child.DesiredSize.Height);
        }

        return new Size(cellWidth, cellHeight);
    }
}
