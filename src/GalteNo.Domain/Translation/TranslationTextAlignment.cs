/*
 * Alignment for translated text, in order Center, Right, Left; Center is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationTextAlignment
{
    Center,
    Right,
    Left
}
