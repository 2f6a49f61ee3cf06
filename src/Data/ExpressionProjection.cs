/*
 * Wraps a projection lambda from entity to result type so queries can carry it as an IProjection.
 * A null lambda is rejected at construction.
 */
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data;

public sealed class ExpressionProjection<TEntity, TProjection> : IProjection<TEntity, TProjection>
    where TEntity : class
{
    public ExpressionProjection(Expression<Func<TEntity, TProjection>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        Expression = expression;
    }

    public Expression<Func<TEntity, TProjection>> Expression { get; }
}
