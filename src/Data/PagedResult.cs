/*
 * Holds one page of items with its paging position. TotalPages rounds up, so 45 items at size 10
 * give 5 pages, and a size of 0 gives 0.
 */
namespace telmeRex.ServicePlatform.Data;

public sealed record PagedResult<TProjection>(
    IReadOnlyList<TProjection> Items,
    int PageNumber,
    int PageSize,
    int TotalCount)
{
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;

    public bool HasPreviousPage => PageNumber > 1;

    public bool HasNextPage => PageNumber < TotalPages;
}
