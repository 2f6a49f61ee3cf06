using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data;

// Выборка над DbContext: IQuery<,> с собственным источником, который DbQueryEvaluator берёт через IDbQuerySource.
public interface IDbQuery<TDbContext, TEntity, TProjection>
    : IQuery<TEntity, TProjection>, IDbQuerySource<TDbContext, TEntity>
    where TDbContext : DbContext
    where TEntity : class
{
}
