/*
 * Supplies the base IQueryable of an entity for a given DbContext, the root that queries are built
 * on.
 */
using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data
{
    public interface IDbQuerySource<TDbContext, TEntity>
            where TDbContext : DbContext
            where TEntity : class
    {
        Func<TDbContext, IQueryable<TEntity>> Source { get; }
    }
}
