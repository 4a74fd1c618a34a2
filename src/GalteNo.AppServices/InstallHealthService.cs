/*
 * Diagnoses one installed game and repairs its stored executable path. CheckAsync loads the
 * install record, checks the library for completed download parts whose folder still exists, and
 * hands these facts with folder and executable existence to InstallHealthLogic.Evaluate. External
 * installs have their actions cut down to RemoveRecord. FindExecutableAsync runs executable
 * discovery in the install folder, accepts only an auto-selected candidate, and saves the new path
 * on the record.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>Diagnoses an installation's completeness and repairs the chosen executable.</summary>
/// <remarks>
/// Checks are cheap and local (directories and files only).
/// The pure <see cref="InstallHealthLogic"/> holds the rules; this class gathers the facts.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class InstallHealthService : IInstallHealthService
{
    private readonly IInstalledGameRepository _installed;
    private readonly ILibraryService _library;
    private readonly IExecutableDiscoveryService _discovery;

    public InstallHealthService(IInstalledGameRepository installed, ILibraryService library, IExecutableDiscoveryService discovery)
    {
        _installed = installed; _library = library; _discovery = discovery;
    }

    public async Task<HealthReport> CheckAsync(int contentId, CancellationToken cancellationToken = default)
    {
        InstalledGame? game = await _installed.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        // With no install record, the report carries a title built from the id, the NotInstalled
        // status and an empty action list.
        if (game is null)
            return new HealthReport(contentId, $"بازی #{contentId}", HealthStatus.NotInstalled, []);

        IReadOnlyList<LibraryItem> library = await _library.GetLibraryAsync(cancellationToken).ConfigureAwait(false);
        LibraryItem? item = library.FirstOrDefault(i => i.ContentId == contentId);
        // Downloads count as usable only when the library item exists, has at least one completed
        // part and its content folder is present. This Directory.Exists call is not wrapped by the
        // safe helpers.
        bool hasUsableParts = item is not null && item.CompletedPartsCount > 0 && Directory.Exists(item.ContentFolderPath);

        (HealthStatus status, IReadOnlyList<HealthAction> actions) =
            InstallHealthLogic.Evaluate(
                isInstalled: true,
                installFolderExists: SafeDirectoryExists(game.InstallPath),
                executableExists: SafeFileExists(game.ExecutablePath),
                downloadFilesExist: hasUsableParts);

        // An external install is not managed here, so removing its record is the only action offered.
        if (game.IsExternal)
            actions = actions.Where(a => a == HealthAction.RemoveRecord).ToList();

        return new HealthReport(contentId, game.ContentTitle, status, actions);
    }

    public async Task<Result<string>> FindExecutableAsync(int contentId, CancellationToken cancellationToken = default)
    {
        InstalledGame? game = await _installed.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        // The guards run in order: missing record, then external install, then missing install
        // folder. Each returns its own error code before discovery starts.
        if (game is null)
            return Result.Failure<string>(new Error("Health.NotInstalled", "این بازی نصب نشده است."));
        if (game.IsExternal)
            return Result.Failure<string>(new Error("Health.External", "برای بازی خارجی جست‌وجوی خودکار فایل اجرایی انجام نمی‌شود؛ بازی را دوباره اضافه کنید."));
        if (!SafeDirectoryExists(game.InstallPath))
            return Result.Failure<string>(new Error("Health.NoFolder", "پوشه‌ی نصب پیدا نشد؛ فایل اجرایی را نمی‌شود جست‌وجو کرد."));

        Result<ExecutableDiscoveryResult> discovery = await _discovery.DiscoverAsync(game.InstallPath, game.ContentTitle, null, cancellationToken).ConfigureAwait(false);
        // A failed discovery passes its error through unchanged.
        if (discovery.IsFailure)
            return Result.Failure<string>(discovery.Error);

        ExecutableCandidate? chosen = discovery.Value.AutoSelected;             // confident match only; never guess
        if (chosen is null)
            return Result.Failure<string>(new Error("Health.NoConfidentMatch", "فایل اجرایی مطمئنی پیدا نشد. می‌توانید بازی را دوباره نصب کنید."));

        // The with-expression copies the record with only ExecutablePath replaced, and the upsert
        // writes it back before the path is returned.
        await _installed.UpsertAsync(game with { ExecutablePath = chosen.ExecutablePath }, cancellationToken).ConfigureAwait(false);
        return Result.Success(chosen.ExecutablePath);
    }

    private static bool SafeDirectoryExists(string path)
    {
        // A blank path returns false without touching the file system. Listed IO, access and
        // argument errors also yield false, so an unusable path reads as missing instead of
        // throwing.
        try { return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static bool SafeFileExists(string path)
    {
        // Same rules as SafeDirectoryExists, applied to files.
        try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
}
