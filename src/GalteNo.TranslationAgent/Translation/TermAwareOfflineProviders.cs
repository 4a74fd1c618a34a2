/*
 * Optional provider capabilities: translating with a list of source-to-target term pairs,
 * translating a single term by its GlossaryKind, and accepting a style brief.
 */
using System.Net.Http.Json;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Translation;

public interface IGlossaryAwareProvider
{
    /// <summary>
    /// The glossary is a list rather than a dictionary, so the type allows duplicate source terms.
    /// </summary>
    Task<Result<string>> TranslateWithGlossaryAsync(
        string sourceText,
        string fromLanguage,
        string toLanguage,
        IReadOnlyList<(string SourceTerm, string TargetTerm)> glossary,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Translate a single canonical term (no frame context).
    /// </summary>
    Task<Result<string>> TranslateTermAsync(
        string term,
        GlossaryKind kind,
        string fromLanguage,
        string toLanguage,
        CancellationToken cancellationToken = default);
}

public interface IStyleAwareProvider
{
    void SetStyleBrief(string brief);
}
