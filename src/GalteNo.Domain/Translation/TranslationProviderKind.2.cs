/*
 * Translation services that can be chosen; GoogleFree, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationProviderKind
{
    GoogleFree = 0,
    Gemini = 1,
    OpenAi = 2,
    GapGpt = 3
}
