/*
 * Sizes a grid of hardware rings from two inputs, Columns and RingSize. Setting RingSize runs
 * OnRingSizeChanged, which derives RingThickness and RingFontSize and writes them through their
 * private CLR setters. The callback runs only when RingSize changes, and the registered defaults
 * of 14 and 15 equal what it computes for the default size of 150.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteNo.UI.Views.Controls;

public partial class HardwareComparisonPanel : UserControl
{
    public static readonly DependencyProperty RingSizeProperty = DependencyProperty.Register(
        nameof(RingSize), typeof(double), typeof(HardwareComparisonPanel), new PropertyMetadata(150.0, OnRingSizeChanged));

    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
        nameof(Columns), typeof(int), typeof(HardwareComparisonPanel), new PropertyMetadata(3));

    // The band and label type are derived from the ring size, so the tiles keep the ring's
    // proportions at every size.
    public static readonly DependencyProperty RingThicknessProperty = DependencyProperty.Register(
        nameof(RingThickness), typeof(double), typeof(HardwareComparisonPanel), new PropertyMetadata(14.0));

    public static readonly DependencyProperty RingFontSizeProperty = DependencyProperty.Register(
        nameof(RingFontSize), typeof(double), typeof(HardwareComparisonPanel), new PropertyMetadata(15.0));

    public HardwareComparisonPanel()
    {
        InitializeComponent();
    }

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double RingSize
    {
        get => (double)GetValue(RingSizeProperty);
        set => SetValue(RingSizeProperty, value);
    }

    public double RingThickness
    {
        get => (double)GetValue(RingThicknessProperty);
        private set => SetValue(RingThicknessProperty, value);
    }

    public double RingFontSize
    {
        get => (double)GetValue(RingFontSizeProperty);
        private set => SetValue(RingFontSizeProperty, value);
    }

    private static void OnRingSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (HardwareComparisonPanel)d;
        var size = (double)e.NewValue;
        // Size 150 gives 14.25, which rounds to 14; size 200 gives exactly 19.
        panel.RingThickness = Math.Round(size * 0.095);
        // Rounded to one decimal and floored at 10.5: size 150 gives 15, while size 90 would give
        // 9 and is raised to 10.5.
        panel.RingFontSize = Math.Max(10.5, Math.Round(size * 0.100, 1));
    }
}
