/*
 * Immutable page position, page size and total count for a paged listing.
 */
namespace GalteNo.Domain.Content;

public sealed record PaginationInfo(
    int CurrentPage,
    int LastPage,
    int PerPage,
    int Total);
