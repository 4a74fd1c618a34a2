/*
 * Speed presets for translation; Fast, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationSpeedPreset
{
    Fast,
    Balanced,
    Accurate
}
