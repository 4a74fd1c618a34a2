/*
 * Previews and registers user-chosen executables as external games in the installed-game
 * repository. PreviewAsync and AddAsync both resolve the path to a full form with links followed.
 * They then run ExternalGameLogic.Validate against the Windows folder and check that the file
 * exists. A game counts as a duplicate when a stored game has the same resolved path, compared
 * case-insensitively. AddAsync also checks the title, working directory and cover, allocates a
 * content id and copies the cover into the cover folder. Only then does it upsert the game.
 * Refusals come back as Result errors with External.* codes.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// پیاده‌سازیِ بازی‌های خارجی.
/// </summary>
internal sealed class ExternalGameService : IExternalGameService
{
    private readonly IInstalledGameRepository _installed;
    private readonly IAppConfigRepository _config;
    private readonly string _coverFolder;

    public ExternalGameService(IInstalledGameRepository installed, IAppConfigRepository config)
        : this(installed, config, ExternalGameLogic.DefaultCoverFolder)
    {
    }

    /// <summary>
    /// The cover folder can be chosen here; the public constructor passes the default folder under
    /// local application data.
    /// </summary>
    internal ExternalGameService(
        IInstalledGameRepository installed, IAppConfigRepository config, string coverFolder)
    {
        _installed = installed;
        _config = config;
        _coverFolder = coverFolder;
    }

    public async Task<ExternalGamePreview> PreviewAsync(
        string executablePath, CancellationToken cancellationToken = default)
    {
        string resolved = Resolve(executablePath);
        ExternalExecutableCheck check = ExternalGameLogic.Validate(resolved, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // The title and directory are worked out before the check, so even a refused preview can
        // show them.
        string title = ExternalGameLogic.SuggestTitle(ReadProductName(resolved), resolved);
        string directory = Path.GetDirectoryName(resolved) ?? string.Empty;

        if (!check.IsAllowed)
        {
            return new ExternalGamePreview(resolved, check.Error, check.Warnings, title, directory, false);
        }
        // Validate only looks at the path text, so whether the file exists is checked here.
        if (!File.Exists(resolved))
        {
            return new ExternalGamePreview(resolved, "این فایل پیدا نشد.", [], title, directory, false);
        }

        // AlreadyAdded is only a flag in the preview; AddAsync is where a duplicate is refused.
        InstalledGame? existing = await FindByExecutableAsync(resolved, cancellationToken).ConfigureAwait(false);
        return new ExternalGamePreview(resolved, null, check.Warnings, title, directory, existing is not null);
    }

    public async Task<Result<int>> AddAsync(
        ExternalGameRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string resolved = Resolve(request.ExecutablePath);
        ExternalExecutableCheck check = ExternalGameLogic.Validate(resolved, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!check.IsAllowed)
        {
            return Result.Failure<int>(new Error("External.Refused", check.Error!));
        }
        if (!File.Exists(resolved))
        {
            return Result.Failure<int>(new Error("External.NotFound", "این فایل پیدا نشد."));
        }
        if (!ExternalGameLogic.IsValidTitle(request.Title))
        {
            return Result.Failure<int>(new Error("External.Title",
                $"عنوان باید بین ۱ تا {ExternalGameLogic.MaxTitleLength} نویسه باشد."));
        }
        if (await FindByExecutableAsync(resolved, cancellationToken).ConfigureAwait(false) is not null)
        {
            return Result.Failure<int>(new Error("External.Duplicate",
                "این بازی قبلاً به لانچر اضافه شده است."));
        }

        // Validate required a fully qualified path to an .exe file, so the path has a directory
        // part here.
        string directory = Path.GetDirectoryName(resolved)!;
        string working = directory;
        if (!string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            // Existence is checked on the path as given; only after that is it made absolute for
            // storage.
            if (!Directory.Exists(request.WorkingDirectory))
            {
                return Result.Failure<int>(new Error("External.WorkingDirectory", "پوشه‌ی کاری پیدا نشد."));
            }
            working = Path.GetFullPath(request.WorkingDirectory);
        }

        string? coverSource = null;
        if (!string.IsNullOrWhiteSpace(request.CoverImagePath))
        {
            string? reason = CheckCover(request.CoverImagePath);
            if (reason is not null)
            {
                return Result.Failure<int>(new Error("External.Cover", reason));
            }
            coverSource = request.CoverImagePath;
        }
        // The id is allocated only after every check has passed, so a refused request never asks
        // for one.
        int contentId = await _config.AllocateExternalContentIdAsync(cancellationToken).ConfigureAwait(false);

        string? coverDestination = null;
        if (coverSource is not null)
        {
            // شکست نوشتن کاور ثبت را نمی‌شکند؛ بازی بی‌کاور هم به لانچر می‌آید.
            try
            {
                Directory.CreateDirectory(_coverFolder);
                // The cover is named after the id, with any leading minus removed and the
                // extension lowercased. For example, id -42 with "Art.PNG" becomes "42.png".
                // overwrite: true replaces an earlier file of that name.
                coverDestination = Path.Combine(_coverFolder,
                    contentId.ToString(System.Globalization.CultureInfo.InvariantCulture).TrimStart('-')
                    + Path.GetExtension(coverSource).ToLowerInvariant());
                File.Copy(coverSource, coverDestination, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed copy leaves the game without a cover rather than pointing at a file
                // that may be missing.
                coverDestination = null;
            }
        }

        // InstallPath is the executable's own folder. The version and source box title stay empty
        // because the game did not come from a download box.
        await _installed.UpsertAsync(new InstalledGame(
            ContentId: contentId,
            ContentTitle: request.Title.Trim(),
            InstallPath: directory,
            ExecutablePath: resolved,
            WorkingDirectory: working,
            InstalledVersion: string.Empty,
            SourceBoxTitle: string.Empty,
            InstalledAtUtc: DateTime.UtcNow,
            LastPlayedAtUtc: null,
            IsExternal: true,
            ExternalCoverPath: coverDestination), cancellationToken).ConfigureAwait(false);

        return Result.Success(contentId);
    }

    private async Task<InstalledGame?> FindByExecutableAsync(string resolved, CancellationToken cancellationToken) =>
        (await _installed.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(
            g => string.Equals(g.ExecutablePath, resolved, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a path into one canonical form, so different spellings of the same file match in the
    /// duplicate check.
    /// </summary>
    private static string Resolve(string path)
    {
        // نسبی/حیله‌ی مسیر نباید دو ردیف برای یک فایل بسازد؛ symlink روی خودِ فایل هم حل می‌شود.
        try
        {
            // GetFullPath collapses segments such as "..\" and makes the path absolute.
            string lexical = Path.GetFullPath(path);
            // ResolveLinkTarget returns null when the file is not a link, and then the lexical
            // path is kept.
            string? target = new FileInfo(lexical).ResolveLinkTarget(returnFinalTarget: true)?.FullName;
            return target ?? lexical;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // On failure the input comes back unchanged, and Validate then refuses it if it is
            // blank, relative or malformed.
            return path;
        }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read, so SuggestTitle falls back to the
    /// file name.
    /// </summary>
    private static string? ReadProductName(string path)
    {
        try
        {
            return File.Exists(path)
                ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductName
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // بی‌متادیتا هم پذیرفته است؛ عنوان را خودمان از نام فایل می‌گیریم.
            return null;
        }
    }

    /// <summary>
    /// Returns null when the cover is acceptable, or otherwise the first reason it is not. Checks
    /// run in order: extension, existence, then size. A file of exactly 5_242_880 bytes is still
    /// accepted.
    /// </summary>
    private static string? CheckCover(string path)
    {
        if (!ExternalGameLogic.IsCoverExtensionAllowed(path))
        {
            return "کاور باید تصویر png، jpg، webp یا bmp باشد.";
        }
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return "فایل کاور پیدا نشد.";
            }
            return info.Length > ExternalGameLogic.MaxCoverBytes
                ? "حجم کاور از ۵ مگابایت بیشتر است."
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "فایل کاور خوانده نشد.";
        }
    }
}
