/*
 * Contract for a keyed translation cache; Set may also take the source text.
 */
namespace GalteNo.TranslationAgent.Translation;

public interface ITranslationCacheStore
{
    bool TryGet(TranslationCacheKey key, out string translation);

    void Set(TranslationCacheKey key, string translation, string? sourceText = null);

    int Count { get; }
}
