using GalteNo.Api;

namespace GalteNo.AppServices;

/// <summary>
/// The signed-in account's name and picture for the sidebar, kept from the last visit until the
/// site answers.
/// </summary>
public interface IAccountProfileService
{
    event EventHandler? Changed;

    /// <summary>Null while signed out, or before anything was ever read.</summary>
    AccountProfileInfo? Current { get; }

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
