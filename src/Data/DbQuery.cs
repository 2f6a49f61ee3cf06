using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data;

// Выборка над DbContext. Наследники настраиваются точно так же, как Query<,> — Specification, DistinctResult.
// Отличие одно: источник — IQueryable<TEntity>, поэтому к нему можно подцепить ThenInclude и точечные Include.
public abstract class DbQuery<TDbContext, TEntity, TProjection>
    : Query<TEntity, TProjection>, IDbQuery<TDbContext, TEntity, TProjection>
    where TDbContext : DbContext
    where TEntity : class
{
    /// <summary>
    /// The source gets the context so that it can use Include or ThenInclude and per-query
    /// settings.
    /// </summary>
    public abstract Func<TDbContext, IQueryable<TEntity>> Source { get; }
}

public abstract class DbQuery<TDbContext, TEntity> : DbQuery<TDbContext, TEntity, TEntity>
    where TDbContext : DbContext
    where TEntity : class
{
    /// <summary>
    /// Sealed to null so that entities pass through unprojected, since TEntity equals TProjection.
    /// </summary>
    public sealed override IProjection<TEntity, TEntity>? Projection => null;
}
