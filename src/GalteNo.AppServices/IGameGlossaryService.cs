using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// A game's glossary: the player's terms and the ones the agent learned.
/// </summary>
public interface IGameGlossaryService
{
    Task<IReadOnlyList<GlossaryEntry>> ListAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>Terms per content id.</summary>
    Task<IReadOnlyDictionary<int, int>> CountsAsync(CancellationToken cancellationToken = default);

    Task<Result> SaveAsync(int contentId, string term, string translation, GlossaryKind kind, CancellationToken cancellationToken = default);

    Task ApproveAsync(int contentId, string term, CancellationToken cancellationToken = default);

    Task ApproveAllAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>The glossary as a file to share.</summary>
    Task<string> ExportAsync(int contentId, string title, CancellationToken cancellationToken = default);

    Task<Result<GlossaryImportOutcome>> ImportFileAsync(int contentId, string json, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GlossaryDuplicateGroup>> FindDuplicatesAsync(int contentId, CancellationToken cancellationToken = default);

    Task FoldAsync(int contentId, GlossaryDuplicateGroup group, CancellationToken cancellationToken = default);

    Task DeleteAsync(int contentId, string term, CancellationToken cancellationToken = default);

    Task ClearAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>Sends the glossary to the running agent.</summary>
    Task WarmUpAsync(int contentId, CancellationToken cancellationToken = default);
}
