using Microsoft.Extensions.Logging;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;
using GalteNo.Domain.Translation;
using GalteNo.Storage;
using System.Security.Cryptography;
using System.Text;

namespace GalteNo.AppServices;

/// <summary>What a successful take added locally.</summary>
public sealed record SharedTranslationApplied(int LinesAdded, int GlossaryAdded,
    bool AtmosphereApplied = false);

/// <summary>
/// Sharing service. Taking inserts ONLY missing pairs and glossary
/// entries — a player's own (human or edited) ones are never overwritten — and
/// the daily translation quota is never consumed.
/// </summary>
public sealed class TranslationSharingService : ITranslationSharingService
{
    /// <summary>Minimum unsynced lines before an auto-share uploads.</summary>
    public const int MinUnsyncedLines = 20;

    /// <summary>The server's per-package cap (Validation result).</summary>
    public const int MaxLinesPerUpload = 4000;

    private readonly ITranslationSharingClient _client;
    private readonly ITranslationCacheRepository _cache;
    private readonly IGameGlossaryRepository _glossary;
    private readonly ITranslationSettingsRepository _settings;
    private readonly IGameTranslationProfileRepository _profiles;
    private readonly IAccountSessionService _session;
    private readonly IGameAtmosphereService _atmosphere;
    private readonly ILogger<TranslationSharingService> _logger;
    private readonly SemaphoreSlim _uploadGate = new(1, 1);

    public TranslationSharingService(
        ITranslationSharingClient client, ITranslationCacheRepository cache,
        IGameGlossaryRepository glossary, ITranslationSettingsRepository settings,
        IGameTranslationProfileRepository profiles, IAccountSessionService session,
        IGameAtmosphereService atmosphere,
        ILogger<TranslationSharingService> logger)
    {
        _atmosphere = atmosphere;
        _client = client; _cache = cache; _glossary = glossary; _settings = settings;
        _profiles = profiles; _session = session; _logger = logger;
    }

    public Task<Result<IReadOnlyList<SharedTranslationInfo>>> ListAsync(
        int contentId, SharedTranslationSort sort,
        CancellationToken cancellationToken = default)
        => _client.ListAsync(contentId, sort, cancellationToken);

    /// <summary>
    /// The content fingerprint — SHA-256 of the source text, hex.
    /// </summary>
    internal static string HashOfForTests(string text) => HashOf(text);

    /// <summary>Content fingerprint for a downloaded package line.</summary>
    internal static string HashOf(string text) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public async Task<Result<SharedTranslationApplied>> TakeAsync(
        int contentId, int submissionId,
        CancellationToken cancellationToken = default)
    {
        var download = await _client.DownloadAsync(submissionId, cancellationToken)
            .ConfigureAwait(false);
        if (download.IsFailure)
            return Result.Failure<SharedTranslationApplied>(download.Error);

        var package = download.Value;
        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var profile = await _profiles.GetByContentIdAsync(contentId, cancellationToken)
            .ConfigureAwait(false);
        string providerId = TranslationProviders.IdFor(settings.ForGame(profile).Provider);
        var now = DateTime.UtcNow;

        // Only genuinely new material, and never as human/edited state of its own.
        var cached = package.Lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Source)
                     && !string.IsNullOrWhiteSpace(l.Translation))
            .Select(l => new CachedTranslation(
                contentId, "en", "fa", HashOf(l.Source), l.Source, l.Translation,
                Origin: TranslationCacheOrigin.SyncedFromServer,
                CreatedAtUtc: now, UpdatedAtUtc: now,
                ProviderId: providerId,
                UsageCount: Math.Max(1, l.Uses),
                SyncedAtUtc: now))
            .ToList();
        // AddMissingAsync is skipped for an empty list; its return is counted as the lines
        // actually added, so pairs already cached locally are not counted.
        int added = cached.Count == 0 ? 0
            : await _cache.AddMissingAsync(cached, cancellationToken).ConfigureAwait(false);

        // An unknown or undefined kind string falls back to Interface. TryParse alone would accept a
        // numeric string outside the enum, which is why IsDefined is checked too.
        var entries = package.Glossary
            .Select(g => new GlossaryEntry(
                g.Term, g.Translation,
                Enum.TryParse<GlossaryKind>(g.Kind, true, out var k)
                    && Enum.IsDefined(k)
                        ? k : GlossaryKind.Interface,
                false, g.Uses, now, true))
            .ToList();
        int glossaryAdded = 0;
        if (entries.Count > 0)
            (glossaryAdded, _) = await _glossary.ImportAsync(
                contentId, entries, asPlayersOwn: false, cancellationToken)
                .ConfigureAwait(false);

        bool atmosphereApplied = false;
        var shared = package.Atmosphere;
        // A shared atmosphere is adopted only when both texts are non-blank and the game has none
        // yet, so an existing note is never replaced by a download.
        if (shared is not null
            && !string.IsNullOrWhiteSpace(shared.Brief)
            && !string.IsNullOrWhiteSpace(shared.Description)
            && await _atmosphere.GetAsync(contentId, cancellationToken)
                .ConfigureAwait(false) is null)
        {
            // applyToSession is false: a running session keeps the brief it started with.
            await _atmosphere.AdoptAsync(contentId, shared.Description,
                shared.Brief, applyToSession: false, cancellationToken).ConfigureAwait(false);
            atmosphereApplied = true;
        }

        return Result.Success(new SharedTranslationApplied(added, glossaryAdded, atmosphereApplied));
    }

    public async Task<Result> ShareAsync(int contentId,
        CancellationToken cancellationToken = default)
    {
        // A signed-out player, or a session without a token, returns success without uploading, so
        // an auto-share caller never sees an error for it.
        if (_session.State != AccountState.SignedIn
            || _session.Current is not { } account
            || string.IsNullOrWhiteSpace(account.Token))
            return Result.Success();

        // The gate lets one upload run at a time, so two shares cannot read the same unsynced
        // lines and send them twice before either marks them synced.
        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
            if (!settings.ShareTranslations) return Result.Success();

            // At most MaxLinesPerUpload lines are read; anything past the cap stays unsynced for a
            // later share.
            var unsynced = await _cache.GetUnsyncedAsync(
                contentId, MaxLinesPerUpload, cancellationToken).ConfigureAwait(false);
            // Few unsynced lines (e.g. all verbatim, no real translation found)
            // are normally skipped; but if the user had to insert anything,
            // always share — inserted work deserves to count.
            if (unsynced.Count < MinUnsyncedLines
                && !unsynced.Any(l => l.Origin == TranslationCacheOrigin.Manual))
                return Result.Success();

            // int.MaxValue asks for the whole glossary, so every entry is sent along with each
            // upload, not only new ones.
            var glossary = await _glossary.ListAsync(contentId, int.MaxValue,
                cancellationToken).ConfigureAwait(false);
            var atmosphere = await _atmosphere.GetAsync(contentId, cancellationToken)
                .ConfigureAwait(false);

            var package = new SharedTranslationPackage(
                unsynced.Select(l => new SharedLine(
                    l.SourceText, l.Translation,
                    Manual: l.Origin == TranslationCacheOrigin.Manual,
                    Uses: l.UsageCount)).ToList(),
                glossary.Select(g => new SharedGlossaryEntry(
                    g.Term, g.Translation, g.Kind.ToString().ToLowerInvariant(),
                    g.UserEdited, g.Uses)).ToList(),
                atmosphere is { HasBrief: true, Description.Length: > 0 }
                    ? new SharedAtmosphere(atmosphere.Description,
                        atmosphere.Brief, !atmosphere.IsAuto) : null);

            // The backend links lines to a game's manual-install box by provider;
            // a mixed batch is labelled by its most common one.
            string providerId = unsynced.Count == 0
                ? "google-free"
                : unsynced.GroupBy(l => l.ProviderId).OrderByDescending(g => g.Count()).First().Key;

            // UploadAsync is awaited inside the gate, so a slow upload also holds back any other
            // share that starts meanwhile.
            var sent = await _client.UploadAsync(account.Token, contentId,
                providerId, package, cancellationToken).ConfigureAwait(false);
            if (sent.IsFailure)
            {
                // A revoked sign-in reads as Sharing.Unauthorized; anything else
                // (quota, rate, network) must NOT sign a still-valid player out.
                if (sent.Error.Code == "Sharing.Unauthorized")
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "Translations of content {ContentId} were not shared: {Code}", contentId, sent.Error.Code);
                // The failed result is returned as it came, so the caller sees the server's error
                // code.
                return sent;
            }

            // Lines are marked synced only after a successful upload, so a failure leaves them to
            // be retried.
            await _cache.MarkSyncedAsync(unsynced, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Shared {Lines} lines and {Glossary} glossary words of content {ContentId}",
                package.Lines.Count, package.Glossary.Count, contentId);
            return Result.Success();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not share the translations of content {ContentId}", contentId);
            return Result.Failure(new Error("Sharing.Failed",
                "ترجمه\u200Cها فرستاده نشد."));
        }
        finally
        {
            _uploadGate.Release();
        }
    }
}
