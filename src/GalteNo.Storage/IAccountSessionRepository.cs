using GalteNo.Domain.Account;

namespace GalteNo.Storage;

/// <summary>
/// The signed-in session; Get returns null when no usable session is stored.
/// </summary>
public interface IAccountSessionRepository
{
    Task<AccountSession?> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AccountSession session, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
