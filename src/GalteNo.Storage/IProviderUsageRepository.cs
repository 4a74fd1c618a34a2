/*
 * Async contract that records request, token and character counts per provider and month and reads
 * back the entries for one month.
 */
using Microsoft.EntityFrameworkCore;

namespace GalteNo.Storage;

public interface IProviderUsageRepository
{
    /// <summary>
    /// Month is passed as a string, so the writer and ForMonthAsync must use the same format to
    /// match.
    /// </summary>
    Task AddAsync(string providerId, string month, int requests, long tokens, long characters, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProviderUsage>> ForMonthAsync(string month, CancellationToken cancellationToken = default);
}
