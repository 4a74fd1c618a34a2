/*
 * Translation speed presets, ordered Fast, Balanced, Accurate by values zero to two.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationSpeedPreset
{
    Fast = 0,
    Balanced = 1,
    Accurate = 2
}
