namespace GalteNo.Domain.Translation;

/// <summary>The visual properties the renderer uses to decide whether two overlay frames look
/// different. It collects the driver-derived value (the sheet font size) and the settings ones
/// (backdrop colour and the font-scale multiplier) into one value. Record equality then answers
/// "did anything visible change?", much as <see cref="TextFrame"/> does for the text half of a
/// frame.</summary>
/// <param name="FontSizePx">The answer sheet's estimated glyph height, or 0 when there is no
/// measurement (a fallback box, <see cref="TranslationResult.FontSizePx"/>).</param>
/// <param name="BackgroundArgb">The backdrop tint (settings).</param>
/// <param name="FontScale">The user's glyph-size multiplier (settings).</param>
/// <param name="AutoTextColor">Whether the text colour is taken from the original text (settings).</param>
/// <param name="AutoBackground">Whether the backdrop colour is taken from behind the original text (settings).</param>
public sealed record AppearanceSnapshot(double FontSizePx, uint BackgroundArgb, double FontScale, bool AutoTextColor = true, bool AutoBackground = false);
