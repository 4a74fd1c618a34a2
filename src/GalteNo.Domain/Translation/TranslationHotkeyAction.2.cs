/*
 * Actions a translation hotkey can trigger: toggling, choosing capture areas, cycling engines and
 * alignment, and sizing font and background.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationHotkeyAction
{
    Help = 0,
    Toggle = 1,
    WholeWindow = 2,
    SavedAreas = 3,
    NewArea = 4,
    ClearAreas = 5,
    CycleTranslator = 6,
    CycleOcr = 7,
    CycleTextAlignment = 8,
    FontLarger = 9,
    FontSmaller = 10,
    BackgroundMore = 11,
    BackgroundLess = 12,
    NextAreaProfile = 13,
    SaveAppearance = 14
}
