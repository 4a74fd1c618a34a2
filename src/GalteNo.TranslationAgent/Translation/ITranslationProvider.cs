/*
 * Contracts for translating single texts, each provider identified by ProviderId, plus a separate
 * batch interface.
 */
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Translation;

public interface ITranslationProvider
{
    string ProviderId { get; }

    Task<Result<string>> TranslateAsync(
        string sourceText,
        string fromLanguage,
        string toLanguage,
        CancellationToken cancellationToken = default);
}

public interface ITranslationBatchProvider
{
    /// <summary>
    /// Returns one Result per input text, so a single failure need not fail the whole batch.
    /// </summary>
    Task<IReadOnlyList<Result<string>>> TranslateBatchAsync(
        IReadOnlyList<string> texts,
        string fromLanguage,
        string toLanguage,
        CancellationToken cancellationToken = default);
}
