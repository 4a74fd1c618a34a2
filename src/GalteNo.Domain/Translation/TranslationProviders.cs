/*
 * Maps each translation provider kind to its fixed protocol identifier; any kind other than
 * Gemini, OpenAi or GapGpt gets the Google free one.
 */
namespace GalteNo.Domain.Translation;

/// <summary>The provider identifiers.</summary>
public static class TranslationProviders
{
    /// <summary>
    /// IdFor falls back to this one, including for enum values with no name.
    /// </summary>
    public const string GoogleFreeId = "google-free";
    public const string GeminiId = "gemini";
    public const string OpenAiId = "openai";
    public const string GapGptId = "gapgpt";

    /// <summary>The protocol-level identifier for a provider kind.</summary>
    public static string IdFor(TranslationProviderKind kind) => kind switch
    {
        TranslationProviderKind.Gemini => GeminiId,
        TranslationProviderKind.OpenAi => OpenAiId,
        TranslationProviderKind.GapGpt => GapGptId,
        _ => GoogleFreeId,
    };
}
