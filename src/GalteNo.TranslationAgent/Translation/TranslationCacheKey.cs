using System.Security.Cryptography;
using System.Text;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Identifies one translation of one line for caching.
/// </summary>
/// <remarks>
/// The provider and the languages are part of the key because a translation is only valid for
/// the pair and the engine that produced it. The text itself is hashed rather than stored in the
/// key, which keeps the key small and of fixed length.
/// </remarks>
public readonly record struct TranslationCacheKey(
    int ContentId,
    string SourceLanguage,
    string TargetLanguage,
    string ProviderId,
    string TextHash)
{
    /// <summary>Builds a key from the untranslated text, which is the only thing that identifies it.</summary>
    public static TranslationCacheKey For(int contentId, string sourceLanguage, string targetLanguage, string providerId, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // SHA-256 gives a 32-byte hash, so the key text is always 64 uppercase hex characters
        // whatever the line length. The text is hashed exactly as passed, so whitespace or case
        // differences give different keys.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return new TranslationCacheKey(contentId, sourceLanguage, targetLanguage, providerId, Convert.ToHexString(hash));
    }
}
