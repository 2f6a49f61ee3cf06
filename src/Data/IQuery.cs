using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data
{
    public interface IQuery<TEntity, TProjection> where TEntity : class
    {
        /// <summary>
        /// Null means no filter.
        /// </summary>
        ISpecification<TEntity>? Specification { get; }

        /// <summary>DISTINCT по записи (только для TEntity-сущностей; не для projection).</summary>
        bool Distinct { get; }

        /// <summary>
        /// Null means no projection is applied.
        /// </summary>
        IProjection<TEntity, TProjection>? Projection { get; }

        /// <summary>DISTINCT-коллапс ПРОЕКЦИИ — после .Select(projection).</summary>
        bool DistinctResult { get; }

        /// <summary>.OrderBy/.ThenBy ДО .Select(projection).</summary>
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? EntityOrder { get; }

        /// <summary>.OrderBy/.ThenBy ПОСЛЕ .Select(projection).</summary>
        Func<IQueryable<TProjection>, IOrderedQueryable<TProjection>>? ProjectionOrder { get; }
    }
}
