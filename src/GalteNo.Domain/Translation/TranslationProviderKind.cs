/*
 * Translation services to choose from; GoogleFree, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationProviderKind
{
    GoogleFree,
    Gemini,
    OpenAi,
    GapGpt
}
