/*
 * Abstracts database reads and writes. Each read takes an IQuery that bundles filtering,
 * projection and ordering for one entity type, and returns projected rows as a list, a first or
 * single item, a page, a scroll slice, a count or an existence flag. Writes go through an
 * operation named by a generic type argument together with a parameters object, with or without a
 * result.
 */
using telmeRex.ServicePlatform.Models.Domain;

namespace telmeRex.ServicePlatform.Data
{

    public interface IAtomicDbAccess
    {
        Task<IReadOnlyList<TProjection>> ListAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, CancellationToken cancellationToken = default) where TEntity : class;


        Task<IReadOnlyList<TProjection>> ListAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, int limit, CancellationToken cancellationToken = default) where TEntity : class;

        Task<TProjection?> FirstOrDefaultAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, CancellationToken cancellationToken = default) where TEntity : class;

        Task<TProjection?> SingleOrDefaultAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, CancellationToken cancellationToken = default) where TEntity : class;

        Task<PagedResult<TProjection>> PagedAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, PaginationModel pagination, CancellationToken cancellationToken = default)
            where TEntity : class;

        /// <summary>
        /// Takes the same PaginationModel as PagedAsync but returns a ScrollResult in place of a
        /// PagedResult.
        /// </summary>
        Task<ScrollResult<TProjection>> ScrollAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, PaginationModel pagination, CancellationToken cancellationToken = default)
            where TEntity : class;

        Task<int> CountAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, CancellationToken cancellationToken = default) where TEntity : class;

        Task<bool> AnyAsync<TEntity, TProjection>(IQuery<TEntity, TProjection> query, CancellationToken cancellationToken = default) where TEntity : class;

        /// <summary>
        /// The operation is given as a type, not as an instance, so the params object is the only
        /// input a caller passes per call.
        /// </summary>
        Task ExecuteAsync<TOperation, TParams>(TParams @params, CancellationToken cancellationToken = default)
            where TOperation : IOperation<TParams>;

        Task<TResult> ExecuteAsync<TOperation, TParams, TResult>(TParams @params, CancellationToken cancellationToken = default)
            where TOperation : IOperation<TParams, TResult>;
    }
}
