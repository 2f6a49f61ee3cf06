/*
 * Holds a batch of items and whether more follow, without any total count.
 */
namespace telmeRex.ServicePlatform.Data;

public sealed record ScrollResult<TProjection>(
    IReadOnlyList<TProjection> Items,
    bool HasNextPage);
