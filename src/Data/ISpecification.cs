/*
 * Filter condition over an entity, held as an expression tree for query translation.
 */
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data
{
    public interface ISpecification<TEntity> where TEntity : class
    {
        Expression<Func<TEntity, bool>> Criteria { get; }
    }

}
