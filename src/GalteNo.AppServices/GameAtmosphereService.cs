using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Installation.Translation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Builds and keeps the setting-and-tone card of a game.
///
/// One model call on the first open, stored with the game's translation
/// profile and handed to a running translation session when asked to.
/// </summary>
public sealed class GameAtmosphereService(
    ITranslationSettingsRepository settings,
    IGameTranslationProfileRepository profiles,
    IContentDetailCacheRepository details,
    IAtmosphereAsker asker,
    IProviderUsageRepository usage,
    ITranslationAgentController agent,
    TimeProvider clock,
    ILogger<GameAtmosphereService> logger
) : IGameAtmosphereService
{
    /// <summary>
    /// Only the keys matter; the byte value is a placeholder. A key is present exactly while a
    /// PrepareAsync call for that game is running.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _preparing = new();

    /// <summary>
    /// When a preparation last failed for a game, so the automatic one does not
    /// try again on every open while a key is out of credit or the site is down.
    ///
    /// In memory on purpose: while the client is open there is one automatic
    /// attempt per game per <see cref="RetryAfterFailure"/>, and it does not
    /// outlive the session.
    /// Only the automatic path uses it; the store's own button always tries.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _failedAt = new();

    /// <summary>
    /// What the last preparation of a game cost, for the player to see.
    /// </summary>
    private readonly ConcurrentDictionary<int, PreparationCost> _lastCost = new();

    /// <summary>
    /// The question the model is waiting to have answered about a game, if any.
    ///
    /// A page reads it to show the player the question and an answer box, and
    /// sends the answer back through the same <see cref="PrepareAsync"/> that
    /// made it. Cleared once a preparation succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _questions = new();

    public event EventHandler<int>? Changed;

    private void Raise(int contentId) => Changed?.Invoke(this, contentId);

    /// <summary>How long the automatic preparation waits after a failure before trying again.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);

    public async Task<GameAtmosphere?> GetAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        return profile?.Atmosphere;
    }

    public bool IsPreparing(int contentId) => _preparing.ContainsKey(contentId);

    public PreparationCost? LastCostOf(int contentId) =>
        _lastCost.TryGetValue(contentId, out var cost) ? cost : null;

    public string? PendingQuestionOf(int contentId) =>
        _questions.TryGetValue(contentId, out var question) ? question : null;

    /// <summary>
    /// The AI engine a request for this game would be sent to — its own one if
    /// the game has recorded one, otherwise the client's.
    /// </summary>
    private async Task<Result<ProviderChoice>> ModelOfAsync(int contentId, CancellationToken cancellationToken)
    {
        var client = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var profile = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        // The game's profile can override the client's engine; a missing profile is passed as null
        // and the client settings apply.
        var effective = client.ForGame(profile);
        if (effective.Provider == TranslationProviderKind.GoogleFree)
        {
            return Result.Failure<ProviderChoice>(new Error(
                "Atmosphere.NeedsModel",
                "فضاسازی و لحن فقط با موتور هوش مصنوعی (Gemini، GPT یا GapGPT) ساخته می‌شود. موتور ترجمه‌ی این بازی را در تنظیمات عوض کنید."));
        }
        // Picks the choice that matches the effective engine; if none matches, it is reported as a
        // missing key.
        var choice = effective.ProviderChoices().FirstOrDefault(c => c.Kind == effective.Provider);
        return choice is null || string.IsNullOrWhiteSpace(choice.ApiKey)
            ? Result.Failure<ProviderChoice>(new Error("Atmosphere.NeedsKey", "برای موتور هوش مصنوعی این بازی کلید API وارد نشده است."))
            : Result.Success(choice);
    }

    public async Task<Result<GameAtmosphere>> PrepareAsync(
        int contentId, bool applyToSession, string? playerNote = null, CancellationToken cancellationToken = default)
    {
        var model = await ModelOfAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (model.IsFailure) return Result.Failure<GameAtmosphere>(model.Error);

        // The game details are loaded before the busy mark is taken, so a game without details
        // never shows as preparing.
        var detail = await details.GetAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (detail is null)
        {
            return Result.Failure<GameAtmosphere>(new Error(
                "Atmosphere.NoDetails",
                "اطلاعات این بازی هنوز از سایت دریافت نشده است؛ یک بار صفحه‌ی بازی را باز کنید."));
        }
        // One preparation per game at a time: a second caller is told the
        // game is busy instead of sending the same model call twice.
        if (!_preparing.TryAdd(contentId, 0))
        {
            return Result.Failure<GameAtmosphere>(new Error("Atmosphere.Busy", "آماده‌سازی این بازی همین حالا در جریان است."));
        }
        // Raised after the busy mark is taken, so listeners that check IsPreparing see true.
        Raise(contentId);

        // A running session is told about the wait before it starts.
        if (applyToSession)
            await NoticeAsync("در حال آماده‌سازی فضا و لحن بازی…").ConfigureAwait(false);

        var ready = false;
        try
        {
            var answer = await asker.AskAsync(
                model.Value, AtmospherePrompt.System, AtmospherePrompt.Question(AtmosphereFacts.From(detail), playerNote), cancellationToken)
                .ConfigureAwait(false);
            if (answer.IsFailure)
            {
                // Only failed model calls and unusable answers set this; a missing engine, key or
                // details does not, so the automatic path retries those on the next open.
                _failedAt[contentId] = clock.GetUtcNow().UtcDateTime;
                return Result.Failure<GameAtmosphere>(answer.Error);
            }

            await RecordUsageAsync(contentId, model.Value.Kind, answer.Value).ConfigureAwait(false);

            if (AtmospherePrompt.TryParseQuestion(answer.Value.Text, out var question))
            {
                _questions[contentId] = question;
                // A question back also counts as a failure, so the automatic path does not resend
                // the same prompt for six hours; the player's answer comes through a direct
                // PrepareAsync call, which ignores this timestamp.
                _failedAt[contentId] = clock.GetUtcNow().UtcDateTime;
                return Result.Failure<GameAtmosphere>(new Error(
                    "Atmosphere.Question",
                    $"هوش مصنوعی برای شناخت بازی یک سؤال دارد: {question}"));
            }
            if (!AtmospherePrompt.TryParse(answer.Value.Text, out var description, out var brief))
            {
                _failedAt[contentId] = clock.GetUtcNow().UtcDateTime;
                logger.LogWarning("The model's answer about content {ContentId} was not the expected JSON", contentId);
                return Result.Failure<GameAtmosphere>(new Error(
                    "Atmosphere.BadAnswer", "پاسخ هوش مصنوعی قابل خواندن نبود. دوباره امتحان کنید."));
            }

            var atmosphere = new GameAtmosphere(description, brief, true, clock.GetUtcNow().UtcDateTime);
            await StoreAsync(contentId, atmosphere, applyToSession, cancellationToken).ConfigureAwait(false);
            // Cleared only after the card is stored; if storing throws, the earlier failure time
            // and question stay.
            _failedAt.TryRemove(contentId, out _);
            _questions.TryRemove(contentId, out _);
            ready = true;
            return Result.Success(atmosphere);
        }
        finally
        {
            // Removed in finally so a thrown or cancelled model call cannot leave the game marked
            // busy for good, which would block both paths until the client restarts.
            _preparing.TryRemove(contentId, out _);
            if (applyToSession)
            {
                // On failure the status line is cleared rather than left on the waiting text.
                await NoticeAsync(ready ? "فضا و لحن بازی آماده شد" : null).ConfigureAwait(false);
                // The "ready" line is cleared again after a short while.
                // Fire-and-forget on purpose.
                if (ready)
                {
                    // The clear is scheduled without the caller's token, so it runs even after the
                    // request that prepared the card was cancelled; a later notice posted within
                    // those six seconds is wiped by it.
                    _ = Task.Delay(TimeSpan.FromSeconds(6), CancellationToken.None).ContinueWith(
                        _ => NoticeAsync(null), TaskScheduler.Default);
                }
            }
            Raise(contentId);
        }
    }

    /// <summary>
    /// Stores a card written elsewhere, trimmed to the card's limits, without
    /// asking a model.
    /// </summary>
    public Task AdoptAsync(
        int contentId, string? description, string? brief, bool applyToSession, CancellationToken cancellationToken = default)
    {
        var atmosphere = new GameAtmosphere(
            GameAtmosphere.Clean(description, GameAtmosphere.MaxDescriptionLength),
            GameAtmosphere.Clean(brief, GameAtmosphere.MaxBriefLength),
            true, clock.GetUtcNow().UtcDateTime);
        return StoreAsync(contentId, atmosphere, applyToSession, cancellationToken);
    }

    public async Task<Result> SaveAsync(
        int contentId, string? description, string? brief, bool applyToSession, CancellationToken cancellationToken = default)
    {
        // Unlike AdoptAsync, a card the player writes goes through FromPlayer rather than the
        // trimming and flag set here.
        var atmosphere = GameAtmosphere.FromPlayer(description, brief, clock.GetUtcNow().UtcDateTime);
        await StoreAsync(contentId, atmosphere, applyToSession, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Remembers what one preparation request cost and writes its usage — the
    /// month, the engine, the counts — into the usage log.
    ///
    /// Best-effort: the answer has already been paid for, so a failed write
    /// here is only logged.
    /// </summary>
    private async Task RecordUsageAsync(int contentId, TranslationProviderKind kind, AtmosphereAnswer answer)
    {
        // An answer that reports neither requests nor tokens leaves the previous cost in place and
        // writes no usage row.
        if (answer.Requests <= 0 && answer.Tokens <= 0) return;
        try
        {
            // This read takes no cancellation token, so a cancelled preparation still records the
            // usage of an answer it already received.
            var price = (await settings.GetAsync().ConfigureAwait(false)).ProfileOf(kind).PricePerMillionTokens;
            _lastCost[contentId] = new PreparationCost(
                answer.Tokens, price is null ? null : answer.Tokens / 1_000_000d * price.Value);
            await usage.AddAsync(
                TranslationProviders.IdFor(kind),
                clock.GetUtcNow().UtcDateTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                answer.Requests, answer.Tokens, answer.Characters).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "The use of the preparation request could not be stored");
        }
    }

    /// <summary>
    /// Posts the status line of the running game. Best-effort: the agent may
    /// not be running at all.
    /// </summary>
    private async Task NoticeAsync(string? text)
    {
        try
        {
            await agent.SetNoticeAsync(text).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "The status line of the running game could not be updated");
        }
    }

    private async Task StoreAsync(int contentId, GameAtmosphere atmosphere, bool applyToSession, CancellationToken cancellationToken)
    {
        var existing = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        // A game with no profile yet gets a default one, so storing a card also creates the
        // profile.
        var profile = existing ?? GameTranslationProfile.CreateDefault(contentId);
        await profiles.UpsertAsync(profile with { Atmosphere = atmosphere }, cancellationToken).ConfigureAwait(false);

        // Handed to the running session only when asked to, and only when the
        // game's own engine is set.
        if (applyToSession)
        {
            var client = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            // Checked again against the profile just written, since the engine may have been
            // changed after the card was prepared.
            if (client.ForGame(profile).Provider != TranslationProviderKind.GoogleFree)
            {
                // A failed hand-over is only logged; the card is already stored and the method
                // still finishes normally.
                var delivered = await agent.SetStyleBriefAsync(atmosphere?.Brief, cancellationToken).ConfigureAwait(false);
                if (delivered.IsFailure)
                    logger.LogDebug("The running session did not take the style card: {Code}", delivered.Error.Code);
            }
        }
        // Also raised while PrepareAsync is still running, before its own final raise, so
        // listeners may be notified twice for one preparation.
        Raise(contentId);
    }

    public async Task EnsurePreparedAsync(int contentId, bool applyToSession, CancellationToken cancellationToken = default)
    {
        try
        {
            // Off means off: opening a page must not spend a request the
            // player did not ask for.
            var client = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            if (!client.AutoPrepareAtmosphere)
                return;

            // A quick check to skip the settings and profile reads; PrepareAsync still refuses a
            // second caller on its own if both pass here at once.
            if (IsPreparing(contentId))
                return;

            var existing = await GetAsync(contentId, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
                return;

            if (_failedAt.TryGetValue(contentId, out var failedAt))
            {
                var now = clock.GetUtcNow();
                // Compared against the UTC time recorded at the failure, so the six-hour wait does
                // not depend on the local time zone.
                if (now.UtcDateTime - failedAt < RetryAfterFailure)
                    return;
            }

            var result = await PrepareAsync(
                contentId, applyToSession, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                logger.LogInformation(
                    "Setting and tone of content {ContentId} were not prepared: {Code}",
                    contentId, result.Error.Code);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not prepare the setting and tone of content {ContentId}", contentId);
        }
    }
}
