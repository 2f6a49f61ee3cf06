/*
 * Represents filters as boolean expression trees and combines them with And, Or and Not into new
 * specifications. Combining rewrites each operand's lambda parameter onto one shared parameter, so
 * the result is a single well-formed lambda rather than a body that refers to parameters it does
 * not declare.
 */
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Data;

public abstract class Specification<TEntity> : ISpecification<TEntity>
    where TEntity : class
{
    public abstract Expression<Func<TEntity, bool>> Criteria { get; }
}

public sealed class ExpressionSpecification<TEntity> : ISpecification<TEntity>
    where TEntity : class
{
    public ExpressionSpecification(Expression<Func<TEntity, bool>> criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        Criteria = criteria;
    }

    public Expression<Func<TEntity, bool>> Criteria { get; }
}

public static class SpecificationExtensions
{
    public static ISpecification<TEntity> And<TEntity>(
        this ISpecification<TEntity> left,
        ISpecification<TEntity> right)
        where TEntity : class
    {
        // AndAlso keeps short-circuit semantics: x => x.Age > 18 combined with y => y.Active
        // becomes e => e.Age > 18 && e.Active.
        return Combine(left, right, Expression.AndAlso);
    }

    public static ISpecification<TEntity> Or<TEntity>(
        this ISpecification<TEntity> left,
        ISpecification<TEntity> right)
        where TEntity : class
    {
        return Combine(left, right, Expression.OrElse);
    }

    public static ISpecification<TEntity> Not<TEntity>(
        this ISpecification<TEntity> specification)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(specification);

        var parameter = Expression.Parameter(typeof(TEntity), "e");
        // The criteria's body is rebound to a fresh parameter before negation, so the new lambda
        // owns every parameter reference in it.
        var body = Expression.Not(ParameterReplaceVisitor.Rebind(specification.Criteria, parameter));

        return new ExpressionSpecification<TEntity>(Expression.Lambda<Func<TEntity, bool>>(body, parameter));
    }

    private static ISpecification<TEntity> Combine<TEntity>(
        ISpecification<TEntity> left,
        ISpecification<TEntity> right,
        Func<Expression, Expression, BinaryExpression> combiner)
        where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Neither input is changed; both bodies are rewritten onto this new parameter.
        var parameter = Expression.Parameter(typeof(TEntity), "e");
        var body = combiner(
            ParameterReplaceVisitor.Rebind(left.Criteria, parameter),
            ParameterReplaceVisitor.Rebind(right.Criteria, parameter));

        return new ExpressionSpecification<TEntity>(Expression.Lambda<Func<TEntity, bool>>(body, parameter));
    }
}

internal sealed class ParameterReplaceVisitor(
    ParameterExpression source,
    ParameterExpression target) : ExpressionVisitor
{
    public static Expression Rebind<TEntity>(
        Expression<Func<TEntity, bool>> expression,
        ParameterExpression parameter)
    {
        // Returns only the rewritten body; callers wrap it in a new lambda with the target
        // parameter.
        return new ParameterReplaceVisitor(expression.Parameters[0], parameter).Visit(expression.Body);
    }

    protected override Expression VisitParameter(ParameterExpression node)
    {
        // Replaces by reference, so only the lambda's own first parameter is swapped; parameters
        // of nested lambdas inside the body stay as they are.
        return node == source ? target : base.VisitParameter(node);
    }
}
