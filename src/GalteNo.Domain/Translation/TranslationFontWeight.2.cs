/*
 * Font weights for translation text; Regular, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationFontWeight
{
    Regular = 0,
    Bold = 1
}
