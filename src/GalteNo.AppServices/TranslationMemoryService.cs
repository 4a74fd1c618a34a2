using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Reads, edits, and deletes the lines GalteNo has already translated.
///
/// The rows live in the same cache table that pre-answers repeats during a
/// playthrough, so every line here is one the game can come back for: browse what is
/// stored, correct a translation that is wrong, and remove rows that are not wanted.
///
/// <para>Editing goes through <see cref="ITranslationCacheRepository.UpdateTranslationAsync"/>
/// rather than a same-key upsert.</para>
/// </summary>
public sealed class TranslationMemoryService : ITranslationMemoryService
{
    /// <summary>Comfortably above any real sentence, well below what bloats the list.</summary>
    private const int MaxTranslationLength = 2000;

    /// <summary>
    /// While this catalogue is the translated game, the row being read is the row being
    /// written: every repeated line flushes back from the agent, overwriting whatever the
    /// player was in the middle of correcting. A screen that only disables its edit
    /// button leaves other callers able to write, so the guard lives here.
    /// </summary>
    private static readonly Error InUseError = new(
        "Memory.InUse",
        "این بازی همین حالا در حال ترجمه است. پس از بستن بازی دوباره امتحان کنید.");

    private readonly ITranslationCacheRepository _cache;
    private readonly ITranslationSessionService _session;
    private readonly ILogger<TranslationMemoryService> _logger;

    public TranslationMemoryService(
        ITranslationCacheRepository cache,
        ITranslationSessionService session,
        ILogger<TranslationMemoryService> logger)
    {
        _cache = cache;
        _session = session;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<TranslationMemoryPage> SearchAsync(
        int contentId,
        string query,
        int offset,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Note the repository takes limit before offset, the reverse of this method's parameters.
        var lines = await _cache
            .SearchAsync(contentId, query, limit, offset, cancellationToken)
            .ConfigureAwait(false);

        // The count uses the same content and query but ignores paging, so Total is the full match
        // count regardless of offset.
        var total = await _cache
            .CountMatchingAsync(contentId, query, cancellationToken)
            .ConfigureAwait(false);

        return new TranslationMemoryPage(lines, total);
    }

    /// <inheritdoc />
    public async Task<Result> EditAsync(
        CachedTranslation line,
        string translation,
        CancellationToken cancellationToken = default)
    {
        // Checked before validating the text, so an in-use catalogue reports InUse even for an
        // invalid translation.
        if (IsInUse(line.ContentId))
        {
            return Result.Failure(InUseError);
        }

        // A null translation is treated as empty and then rejected below; surrounding whitespace
        // is trimmed before the length check and before storing.
        var text = (translation ?? string.Empty).Trim();
        // An empty translation is not a way to blank a line out, and it must never be
        // stored: a pre-answered <c>""</c> becomes an empty speech bubble for the
        // player. Deleting the row is the only way to remove one. The upper bound keeps
        // a pasted novel from bloating the list this screen shows.
        if (text.Length is < 1 or > MaxTranslationLength)
        {
            return Result.Failure(new Error(
                "Memory.BadTranslation",
                $"ترجمه باید بین ۱ تا {MaxTranslationLength} نویسه باشد."));
        }

        // The row is rewritten through UpdateTranslationAsync rather than a same-key upsert, as
        // the class summary states.
        await _cache
            .UpdateTranslationAsync(line, text, cancellationToken)
            .ConfigureAwait(false);

        // Only the content id is logged, never the text of the line.
        _logger.LogInformation(
            "The player edited a remembered translation of content {ContentId}",
            line.ContentId);

        return Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result> DeleteAsync(
        CachedTranslation line,
        CancellationToken cancellationToken = default)
    {
        // The same guard as editing: deleting while the game runs could be undone when the agent
        // flushes the line back.
        if (IsInUse(line.ContentId))
        {
            return Result.Failure(InUseError);
        }

        await _cache
            .DeleteLineAsync(line, cancellationToken)
            .ConfigureAwait(false);

        return Result.Success();
    }

    private bool IsInUse(int contentId)
    {
        // Compared by content id only; when no session is active the result depends on what
        // ActiveContentId holds then.
        return _session.ActiveContentId == contentId;
    }
}
