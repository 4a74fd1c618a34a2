/*
 * Runs one translation session at a time for a game. StartAsync, under a gate, resolves the game's
 * profile, settings and font, starts the agent, warms the cache and glossary, launches the game
 * and begins capture. Any failure after the agent has started stops it again. Events from the
 * agent and the launcher then drive the session: overlay choices are saved into the game's profile
 * or the global settings, and the game's exit or the agent's own stop ends the session through
 * End, which clears the state at once and shares the new lines in the background. _contentId marks
 * whether a session exists.
 */
using System.Runtime.Versioning;
using GalteNo.Common.Results;
using GalteNo.Domain.Playtime;
using GalteNo.Domain.Translation;
using GalteNo.Installation;
using GalteNo.Installation.Translation;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// "Play with Persian translation": starts the agent with the game's settings, warms its cache and
/// glossary, launches the game, points the capture at the game's process, keeps what the player
/// chooses in the overlay, and ends the session when the game exits.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TranslationSessionService : ITranslationSessionService
{
    private readonly ILibraryService _library;
    private readonly IGameLauncher _launcher;
    private readonly ITranslationAgentController _agent;
    private readonly ITranslationSettingsRepository _settings;
    private readonly IGameTranslationProfileRepository _profiles;
    private readonly IImportedFontService _fonts;
    private readonly IGameAtmosphereService _atmosphere;
    private readonly TranslationCacheSync _cacheSync;
    private readonly IGameGlossaryService _glossary;
    private readonly ITranslationSharingService _sharing;
    private readonly TimeProvider _clock;
    private readonly ILogger<TranslationSessionService> _logger;
    /// <summary>One start or stop at a time; the agent's pushes write the profile outside it.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Non-null exactly while a session is claimed; every handler checks it before acting.
    /// </summary>
    private int? _contentId;
    /// <summary>
    /// The launched game's process; an exit event must match both this and _contentId to end the
    /// session.
    /// </summary>
    private int? _gameProcessId;

    public TranslationSessionService(
        ILibraryService library,
        IGameLauncher launcher,
        ITranslationAgentController agent,
        ITranslationSettingsRepository settings,
        IGameTranslationProfileRepository profiles,
        IImportedFontService fonts,
        IGameAtmosphereService atmosphere,
        TranslationCacheSync cacheSync,
        IGameGlossaryService glossary,
        ITranslationSharingService sharing,
        TimeProvider clock,
        ILogger<TranslationSessionService> logger)
    {
        _library = library;
        _launcher = launcher;
        _agent = agent;
        _settings = settings;
        _profiles = profiles;
        _fonts = fonts;
        _atmosphere = atmosphere;
        _cacheSync = cacheSync;
        _glossary = glossary;
        _sharing = sharing;
        _clock = clock;
        _logger = logger;
        // The handlers are attached for the service's whole lifetime and detached only in
        // DisposeAsync.
        _agent.StateChanged += OnAgentStateChanged;
        _agent.RegionSelected += OnRegionSelected;
        _agent.AreaProfilesSelected += OnAreaProfilesSelected;
        _agent.AppearanceSaved += OnAppearanceSaved;
        _agent.Stopped += OnAgentStopped;
        _launcher.ProcessExited += OnGameExited;
    }

    public TranslationSessionStatus Status { get; private set; } = TranslationSessionStatus.Idle;

    public int? ActiveContentId => _contentId;

    public event EventHandler<TranslationSessionStatus>? StatusChanged;

    public async Task<Result> StartAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second start fails with AlreadyRunning and leaves the running session's state
            // untouched.
            if (_contentId is not null)
                return Result.Failure(TranslationAgentErrors.AlreadyRunning);

            // The id is claimed before the first await, so overlay pushes from the agent arriving
            // during start-up already find the game to save into.
            _contentId = contentId;
            SetStatus(TranslationSessionStatus.Preparing);

            // The profile is null for a game never configured; it is passed on as null, and
            // SavedAreasOf then returns null.
            var profile = await _profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
            var settings = (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).ForGame(profile);
            var font = await _fonts.ResolveAsync(settings.FontFamilyId, settings.FontWeight, cancellationToken).ConfigureAwait(false);
            var started = await _agent.StartAsync(
                contentId, settings, SavedAreasOf(profile), font, profile?.Profiles, profile?.Atmosphere?.Brief, cancellationToken)
                .ConfigureAwait(false);
            // Fail clears the claim, so a later StartAsync can try again.
            if (started.IsFailure)
                return Fail(started.Error);

            // Before the game's first frames, so lines already translated are answered at once.
            await _cacheSync.WarmUpAsync(contentId, TranslationProviders.IdFor(settings.Provider), cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            await _glossary.WarmUpAsync(contentId, cancellationToken).ConfigureAwait(false);

            SetStatus(TranslationSessionStatus.LaunchingGame);
            var launched = await _library.PlayAsync(contentId, PlayLaunchSource.Translation, cancellationToken).ConfigureAwait(false);
            if (launched.IsFailure)
            {
                // From here on the agent is running, so every failure stops it first.
                // CancellationToken.None makes sure the stop runs even when the caller's token is
                // cancelled.
                await _agent.StopAsync(CancellationToken.None).ConfigureAwait(false);
                return Fail(launched.Error);
            }

            // Stored before capture begins, so an exit of this process is matched from that point
            // on.
            _gameProcessId = launched.Value;
            var capture = await _agent.BeginCaptureAsync(launched.Value, cancellationToken).ConfigureAwait(false);
            if (capture.IsFailure)
            {
                await _agent.StopAsync(CancellationToken.None).ConfigureAwait(false);
                return Fail(capture.Error);
            }

            // The agent now waits for the player to pick what to read, unless it already took the
            // game's remembered areas on its own.
            SetStatus(_agent.State is TranslationAgentState.Attached or TranslationAgentState.Translating
                ? TranslationSessionStatus.Active
                : TranslationSessionStatus.WaitingForPlayer);
            // A game without a setting-and-tone card gets one in the background; the running
            // session takes its brief when it is ready.
            _ = _atmosphere.EnsurePreparedAsync(contentId, applyToSession: true, CancellationToken.None);
            return Result.Success();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Translation session for content {ContentId} could not start", contentId);
            if (_agent.IsRunning)
                await _agent.StopAsync(CancellationToken.None).ConfigureAwait(false);
            return Fail(new Error("TranslationSession.StartFailed", "شروع ترجمه‌ی زنده ممکن نشد: " + ex.Message));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Result> StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With no session claimed, the call fails with NotRunning instead of doing nothing.
            if (_contentId is not { } contentId)
                return Result.Failure(TranslationAgentErrors.NotRunning);

            if (_agent.IsRunning)
                await _agent.StopAsync(cancellationToken).ConfigureAwait(false);
            // The session ends as Idle even when the agent had already stopped on its own.
            End(contentId, TranslationSessionStatus.Idle);
            return Result.Success();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so the stop below raises no Stopped or StateChanged work
        // inside this service.
        _agent.StateChanged -= OnAgentStateChanged;
        _agent.RegionSelected -= OnRegionSelected;
        _agent.AreaProfilesSelected -= OnAreaProfilesSelected;
        _agent.AppearanceSaved -= OnAppearanceSaved;
        _agent.Stopped -= OnAgentStopped;
        _launcher.ProcessExited -= OnGameExited;
        if (_contentId is not null && _agent.IsRunning)
            await _agent.StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Null when the player never drew one, so the agent asks for it.</summary>
    private static CaptureAreas? SavedAreasOf(GameTranslationProfile? profile) =>
        profile?.Areas ?? (profile?.CaptureRegion is { } region ? CaptureAreas.FromSingle(region) : null);

    private Result Fail(Error error)
    {
        // Both ids are cleared together, so a late exit event can no longer match.
        _contentId = null;
        _gameProcessId = null;
        SetStatus(TranslationSessionStatus.Failed);
        return Result.Failure(error);
    }

    /// <summary>
    /// Clears the session, then lets the last flushes land and offers the new lines to the
    /// community, off the caller's path.
    /// </summary>
    private void End(int contentId, TranslationSessionStatus status)
    {
        // State is cleared and the status raised before the background work, so a new session can
        // start while the drain and sharing still run.
        _contentId = null;
        _gameProcessId = null;
        SetStatus(status);
        // Nothing awaits this task, so every exception is caught and logged inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                await _cacheSync.DrainAsync().ConfigureAwait(false);
                var shared = await _sharing.ShareAsync(contentId).ConfigureAwait(false);
                if (shared.IsFailure)
                    _logger.LogInformation("Translations of content {ContentId} were not shared: {Code}", contentId, shared.Error.Code);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Wrapping up the translation session of content {ContentId} failed", contentId);
            }
        });
    }

    private void SetStatus(TranslationSessionStatus status)
    {
        // Repeated requests for the same status, such as several Active updates from
        // UpdateProfileAsync, raise StatusChanged only once.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    private void OnGameExited(object? sender, GameProcessExitedEventArgs e)
    {
        // Both ids must match, so another game's exit, or a different process of the same game,
        // leaves the session running.
        if (e.ContentId == _contentId && e.ProcessId == _gameProcessId)
            _ = StopAsync(CancellationToken.None);
    }

    private async void OnAgentStopped(object? sender, TranslationAgentStoppedEventArgs e)
    {
        // A stop this service asked for has already ended the session under the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_contentId is { } contentId)
                End(contentId, e.Reason == TranslationAgentStopReason.Normal ? TranslationSessionStatus.Idle : TranslationSessionStatus.Failed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnAgentStateChanged(object? sender, TranslationAgentState state)
    {
        // While StartAsync is still running it sets the final status itself, so state changes
        // during Preparing and LaunchingGame are ignored.
        if (_contentId is null || Status is TranslationSessionStatus.Preparing or TranslationSessionStatus.LaunchingGame)
            return;
        // Only Attached and Translating move the session to Active; other agent states never lower
        // the status here.
        if (state is TranslationAgentState.Attached or TranslationAgentState.Translating)
            SetStatus(TranslationSessionStatus.Active);
    }

    /// <summary>
    /// The areas are stored together with their bounding box as CaptureRegion and the time of the
    /// choice.
    /// </summary>
    private void OnRegionSelected(object? sender, CaptureAreas areas) =>
        _ = UpdateProfileAsync(p => p with
        {
            Areas = areas,
            CaptureRegion = areas.Bounding,
            LastConfiguredAtUtc = _clock.GetUtcNow().UtcDateTime,
        });

    /// <summary>
    /// Replaces only the area profiles and keeps the rest of the game's profile.
    /// </summary>
    private void OnAreaProfilesSelected(object? sender, AreaProfiles profiles) =>
        _ = UpdateProfileAsync(p => p with { Profiles = profiles });

    /// <summary>The player's choices in the overlay are kept for the game's next session.</summary>
    private async Task UpdateProfileAsync(Func<GameTranslationProfile, GameTranslationProfile> change)
    {
        // The id is read once; if the session ended before this runs, nothing is stored.
        if (_contentId is not { } contentId) return;
        try
        {
            var profile = await _profiles.GetByContentIdAsync(contentId).ConfigureAwait(false)
                          ?? GameTranslationProfile.CreateDefault(contentId);
            await _profiles.UpsertAsync(change(profile)).ConfigureAwait(false);
            // Status moves to Active only if the same session is still current when the write
            // lands, for example after the player picks areas while WaitingForPlayer.
            if (_contentId == contentId)
                SetStatus(TranslationSessionStatus.Active);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The capture choice for content {ContentId} could not be stored", contentId);
        }
    }

    /// <summary>Overlay size and background are the translator's, not one game's.</summary>
    private async void OnAppearanceSaved(object? sender, AppearanceSnapshot appearance)
    {
        // The async void handler catches everything, so a failed save is logged instead of
        // escaping the event call.
        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(false);
            // A read-modify-write of the global settings that replaces only the three appearance
            // fields.
            await _settings.SaveAsync(settings with
            {
                FontSizePx = appearance.FontSizePx,
                BackgroundColorArgb = appearance.BackgroundArgb,
                FontScale = appearance.FontScale,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The overlay appearance could not be stored");
        }
    }
}
