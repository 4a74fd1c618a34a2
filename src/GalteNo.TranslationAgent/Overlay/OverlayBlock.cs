using System.Windows;
using System.Windows.Media;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>One line drawn where the block was read, at the size and colours that block sampled itself — or
/// the overlay's defaults when the game's own look could not be read.</summary>
/// <param name="Area">Where the block goes, in overlay-local device-independent units.</param>
/// <param name="Background">The block's own backdrop, or null for the overlay's.</param>
public readonly record struct OverlayBlock(
    string Text,
    Rect Area,
    Color? Color = null,
    double? FontSizePx = null,
    int LineCount = 1,
    Color? Background = null);
