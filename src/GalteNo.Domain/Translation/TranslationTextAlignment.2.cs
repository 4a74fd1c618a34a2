/*
 * Text alignments for translation; Center is zero, Right one and Left two.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationTextAlignment
{
    Center = 0,
    Right = 1,
    Left = 2
}
