/*
 * Expression tree mapping an entity to its projected result shape.
 */
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data
{
    public interface IProjection<TEntity, TProjection> where TEntity : class
    {
        Expression<Func<TEntity, TProjection>> Expression { get; }
    }
}
