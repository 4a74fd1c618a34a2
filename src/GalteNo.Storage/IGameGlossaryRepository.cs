namespace GalteNo.Storage;

using GalteNo.Domain.Translation;

// The per-game glossary repository.
public interface IGameGlossaryRepository
{
    // Entries from the user first, then the highest-frequency agent ones.
    Task<IReadOnlyList<GlossaryEntry>> ListAsync(int contentId, int limit = int.MaxValue,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Number of entries for one game.
    /// </summary>
    Task<int> CountAsync(int contentId, CancellationToken cancellationToken = default);

    // Entries per game. Games with no entries are simply absent.
    Task<IReadOnlyDictionary<int, int>> CountsAsync(CancellationToken cancellationToken = default);

    // Merges the agent's suggestions. Existing rows are left alone: an entry the user has already
    // approved stays approved, whatever the agent now prefers.
    Task MergeFromAgentAsync(int contentId, IReadOnlyList<GlossaryEntry> entries,
        CancellationToken cancellationToken = default);

    // A user-added entry always wins and is stored pre-approved.
    Task SaveByUserAsync(int contentId, string term, string translation, GlossaryKind kind,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the entry with this term approved for the game.
    /// </summary>
    Task ApproveAsync(int contentId, string term, CancellationToken cancellationToken = default);

    // (added, updated). Unapproved entries the user brought in never overwrite an approved term.
    Task<(int Added, int Updated)> ImportAsync(int contentId, IReadOnlyList<GlossaryEntry> entries,
        bool asPlayersOwn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Merges otherTerms into keepTerm so that only keepTerm remains.
    /// </summary>
    Task FoldAsync(int contentId, string keepTerm, IReadOnlyList<string> otherTerms,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(int contentId, string term, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes every glossary entry for the game.
    /// </summary>
    Task ClearAsync(int contentId, CancellationToken cancellationToken = default);
}
