/*
 * Async contract for string values stored under string keys; a read may yield null.
 */
using Microsoft.EntityFrameworkCore;

namespace GalteNo.Storage;

public interface IKeyValueRepository
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
}
