/*
 * Describes a query declaratively. A derived class supplies a projection and may override the
 * filter, the distinct flags and the ordering of entities or projected results, using the static
 * helpers to build each part. Orderings are functions that apply OrderBy or OrderByDescending when
 * invoked on a source, and Then extends them with further keys.
 */
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data;

public abstract class Query<TEntity, TProjection> : IQuery<TEntity, TProjection>
    where TEntity : class
{
    public abstract IProjection<TEntity, TProjection> Projection { get; }

    /// <summary>
    /// The defaults mean no filter and no ordering; override only what a query needs.
    /// </summary>
    public virtual ISpecification<TEntity>? Specification => null;

    public virtual bool Distinct => false;

    public virtual bool DistinctResult => false;

    public virtual Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? EntityOrder => null;

    public virtual Func<IQueryable<TProjection>, IOrderedQueryable<TProjection>>? ProjectionOrder => null;

    protected static IProjection<TEntity, TProjection> Project(
        Expression<Func<TEntity, TProjection>> expression)
    {
        return new ExpressionProjection<TEntity, TProjection>(expression);
    }

    protected static ISpecification<TEntity> Filter(
        Expression<Func<TEntity, bool>> criteria)
    {
        return new ExpressionSpecification<TEntity>(criteria);
    }

    protected static Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> OrderEntities<TKey>(
        Expression<Func<TEntity, TKey>> key,
        bool descending = false)
    {
        ArgumentNullException.ThrowIfNull(key);

        // The direction is captured when the helper is called; nothing is sorted until the
        // returned function runs on a queryable.
        return source => descending
            ? source.OrderByDescending(key)
            : source.OrderBy(key);
    }

    protected static Func<IQueryable<TProjection>, IOrderedQueryable<TProjection>> OrderResults<TKey>(
        Expression<Func<TProjection, TKey>> key,
        bool descending = false)
    {
        ArgumentNullException.ThrowIfNull(key);

        return source => descending
            ? source.OrderByDescending(key)
            : source.OrderBy(key);
    }
}

public abstract class Query<TEntity> : Query<TEntity, TEntity>
    where TEntity : class
{
    /// <summary>
    /// Sealed to null, so queries that return the entity type itself cannot supply a projection.
    /// </summary>
    public sealed override IProjection<TEntity, TEntity>? Projection => null;
}

public static class QueryOrderExtensions
{
    public static Func<IQueryable<T>, IOrderedQueryable<T>> Then<T, TKey>(
        this Func<IQueryable<T>, IOrderedQueryable<T>> order,
        Expression<Func<T, TKey>> key,
        bool descending = false)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(key);

        // Calls the earlier order first, so OrderEntities(x => x.Name).Then(x => x.Id, true) sorts
        // by Name, then by Id descending.
        return source => descending
            ? order(source).ThenByDescending(key)
            : order(source).ThenBy(key);
    }
}
