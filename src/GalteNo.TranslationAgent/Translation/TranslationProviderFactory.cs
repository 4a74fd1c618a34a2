/*
 * Maps a provider kind and optional credentials to a provider wrapped in a Result. The free Google
 * kind needs no key. The three keyed kinds fail with KeyMissing on a null or blank key. Any other
 * enum value gives UnknownProvider.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Translation;

public static class TranslationProviderFactory
{
    /// <summary>
    /// The key is checked before any constructor runs, so a blank key returns a failure rather than
    /// throwing. Model and base URL pass through unchanged.
    /// </summary>
    public static Result<ITranslationProvider> Create(TranslationProviderKind kind, string? apiKey, string? model, string? baseUrl) => kind switch
    {
        TranslationProviderKind.GoogleFree => Result.Success<ITranslationProvider>(new GoogleFreeTranslationProvider()),
        TranslationProviderKind.Gemini or TranslationProviderKind.OpenAi or TranslationProviderKind.GapGpt =>
            string.IsNullOrWhiteSpace(apiKey) ? Result.Failure<ITranslationProvider>(new Error("Translation.KeyMissing", "برای این Provider باید کلید API وارد شود.")) :
            Result.Success<ITranslationProvider>(kind == TranslationProviderKind.Gemini ? new GeminiTranslationProvider(apiKey, model, baseUrl) : kind == TranslationProviderKind.GapGpt ? new GapGptTranslationProvider(apiKey, model, baseUrl) : new OpenAiTranslationProvider(apiKey, model, baseUrl)),
        _ => Result.Failure<ITranslationProvider>(new Error("Translation.UnknownProvider", "Provider ترجمه ناشناخته است.")),
    };
}
