/*
 * Font weight for translated text: Regular, the default, or Bold.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationFontWeight
{
    Regular,
    Bold
}
