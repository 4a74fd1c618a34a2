using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// One game's details from the site.
/// </summary>
public interface IContentDetailService
{
    Task<Result<ContentDetail>> GetDetailAsync(int id, CancellationToken cancellationToken = default);
}
