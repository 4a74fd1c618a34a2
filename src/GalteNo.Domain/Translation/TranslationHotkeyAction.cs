/*
 * Actions a translation hotkey can trigger; values run from Help at zero, so reordering shifts
 * them.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationHotkeyAction
{
    Help,
    Toggle,
    WholeWindow,
    SavedAreas,
    NewArea,
    ClearAreas,
    CycleTranslator,
    CycleOcr,
    CycleTextAlignment,
    TextColorMode,
    FontLarger,
    FontSmaller,
    BackgroundMore,
    BackgroundLess,
    NextAreaProfile,
    SaveAppearance
}
