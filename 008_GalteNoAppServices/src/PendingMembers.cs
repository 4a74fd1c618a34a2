using GalteNo.Common.Results;
using GalteNo.Domain.Account;
using GalteNo.Domain.Settings;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

// Members whose bodies the first commit lacks. They are written with the services that no file
// implements; until then each one throws, so that the rest of the part builds and runs.

internal sealed partial class SettingsService
{
    public Task<Result> SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

internal sealed partial class ImportedFontService
{
    public Task<Result<ImportedFont>> ImportAsync(string sourcePath, string displayName, string familyName,
        bool hasPersianGlyphs, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

internal sealed partial class GameWebStateService
{
    public Task<GameWebState> GetAsync(int contentId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

internal sealed partial class DownloadManagerService
{
    public Task<Result> DownloadNowAsync(IReadOnlyList<Guid> taskIds, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

internal sealed partial class AccountSignInService
{
    public Task<Result<AccountSession>> SignInWithPasswordAsync(string? mobile, string? password,
        CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
