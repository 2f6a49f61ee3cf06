/*
 * Runs read queries and write operations against one scoped EF Core context. Read methods check
 * their arguments, let DbQueryEvaluator turn an IQuery into an IQueryable, and then materialize,
 * count or test it asynchronously. Write methods resolve the operation from the service provider
 * and check that it implements the database contract for this same TDbContext. Operations with and
 * without a result then share one path: the operation runs, changes are saved once, and both steps
 * are optionally wrapped in a transaction.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using telmeRex.ServicePlatform.Models.Domain;

namespace telmeRex.ServicePlatform.Data;

// Реализация IAtomicDbAccess<TDbContext>.
// Scoped — совпадает с временем жизни DbContext.
internal sealed class AtomicDbAccess<TDbContext>(TDbContext context, IServiceProvider serviceProvider)
    : IAtomicDbAccess<TDbContext>
    where TDbContext : DbContext
{
    public async Task<IReadOnlyList<TProjection>> ListAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // No limit is applied here, so every row matching the query is loaded.
        return await DbQueryEvaluator.Build(query, context).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<TProjection>> ListAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        int limit,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // The limit must be at least 1. Build also rejects queries with ProjectionOrder or
        // DistinctResult here, because Take runs before mapping.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        return await DbQueryEvaluator.Build(query, context, limit).ToListAsync(cancellationToken);
    }

    public async Task<TProjection?> FirstOrDefaultAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        return await DbQueryEvaluator.Build(query, context).FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<TProjection?> SingleOrDefaultAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // SingleOrDefaultAsync throws when more than one row matches, whereas FirstOrDefaultAsync
        // above just takes the first.
        return await DbQueryEvaluator.Build(query, context).SingleOrDefaultAsync(cancellationToken);
    }

    public async Task<PagedResult<TProjection>> PagedAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        PaginationModel pagination,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(pagination);

        // The total comes from CountAsync, which honours DistinctResult, so it counts the same
        // rows the page is taken from. It is a separate round trip run before the page is fetched.
        var total = await CountAsync(query, cancellationToken);
        // The offset is PageSize times (PageNumber minus 1). For example, PageSize 20 and
        // PageNumber 3 skip 40 rows and take 20.
        var items = await DbQueryEvaluator.Build(query, context)
            .Skip(pagination.PageSize * (pagination.PageNumber - 1))
            .Take(pagination.PageSize)
            .ToListAsync(cancellationToken);

        return new PagedResult<TProjection>(items, pagination.PageNumber, pagination.PageSize, total);
    }

    public async Task<ScrollResult<TProjection>> ScrollAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        PaginationModel pagination,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(pagination);
        // Scrolling needs a page number of 1 or more and a positive page size, so the Skip offset
        // is never negative.
        ArgumentOutOfRangeException.ThrowIfLessThan(pagination.PageNumber, 1);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pagination.PageSize);

        // Столько строк тянем — на одну больше, чтобы по факту её наличия судить о следующей странице.
        var page = await DbQueryEvaluator.Build(query, context)
            .Skip(pagination.PageSize * (pagination.PageNumber - 1))
            .Take(pagination.PageSize + 1)
            .ToListAsync(cancellationToken);

        // With PageSize 10, getting 11 rows back means another page exists, so the extra 11th row
        // is dropped. Getting 7 rows back means this is the last page.
        var hasMoreItems = page.Count > pagination.PageSize;
        if (hasMoreItems)
            page.RemoveAt(page.Count - 1);

        return new ScrollResult<TProjection>(page, hasMoreItems);
    }

    public async Task<int> CountAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // With DistinctResult, the count runs over the deduplicated projection so it matches the
        // number of distinct results. Otherwise it counts the filtered entities and does no
        // projection.
        return query.DistinctResult
            ? await DbQueryEvaluator.DeduplicatedResult(query, context).CountAsync(cancellationToken)
            : await DbQueryEvaluator.Filter(query, context).CountAsync(cancellationToken);
    }

    public async Task<bool> AnyAsync<TEntity, TProjection>(
        IQuery<TEntity, TProjection> query,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // Only the source, the specification and entity-level Distinct take part here; projection
        // and ordering do not affect whether any row exists.
        return await DbQueryEvaluator.Filter(query, context).AnyAsync(cancellationToken);
    }

    public async Task ExecuteAsync<TOperation, TParams>(TParams @params,
        CancellationToken cancellationToken = default) where TOperation : IOperation<TParams>
    {
        // TOperation is the domain contract. GetRequiredService throws if nothing is registered
        // for it.
        var operation = serviceProvider.GetRequiredService<TOperation>();

        // The resolved implementation must target this TDbContext. An implementation written for
        // another context is reported through ContextMismatch.
        if (operation is not IDbOperation<TDbContext, TParams> dbOperation)
            throw ContextMismatch(operation, typeof(IDbOperation<TDbContext, TParams>));

        // Wrapping the operation as ResultlessOperation lets both overloads share
        // ExecuteInternalAsync. The null result it returns is discarded.
        await ExecuteInternalAsync(new ResultlessOperation<TParams>(dbOperation), @params, cancellationToken);
    }

    public async Task<TResult> ExecuteAsync<TOperation, TParams, TResult>(TParams @params,
        CancellationToken cancellationToken = default)
        where TOperation : IOperation<TParams, TResult>
    {
        var operation = serviceProvider.GetRequiredService<TOperation>();

        if (operation is not IDbOperation<TDbContext, TParams, TResult> dbOperation)
            throw ContextMismatch(operation, typeof(IDbOperation<TDbContext, TParams, TResult>));

        return await ExecuteInternalAsync(dbOperation, @params, cancellationToken);
    }

    private async Task<TResult> ExecuteInternalAsync<TParams, TResult>(
        IDbOperation<TDbContext, TParams, TResult> operation, TParams @params, CancellationToken cancellationToken)
    {
        // Транзакция открывается, только когда операция попросила её и внешней транзакции нет — тогда внутренний вызов становится no-op,
        // и атомарность обеспечивает внешняя.
        if (!operation.RequiresTransaction || context.Database.CurrentTransaction is not null)
            return await SaveAsync(operation, @params, cancellationToken);

        // Стратегию исполнения берём у провайдера, чтобы ретраи уважали его настройки.
        var strategy = context.Database.CreateExecutionStrategy();

        // The execution strategy may rerun the whole delegate after a transient failure. That is
        // why beginning the transaction, running the operation and saving all sit inside it and
        // repeat together.
        return await strategy.ExecuteAsync(async token =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(token);
            var result = await SaveAsync(operation, @params, token);
            // The commit happens only after SaveChanges has succeeded. If an exception is thrown
            // first, the transaction is disposed without a commit and its work is rolled back.
            await transaction.CommitAsync(token);
            return result;
        }, cancellationToken);
    }

    private async Task<TResult> SaveAsync<TParams, TResult>(IDbOperation<TDbContext, TParams, TResult> operation,
        TParams @params, CancellationToken cancellationToken)
    {
        // Сохранение — здесь: одна операция = одно сохранение.
        var result = await operation.ExecuteAsync(context, @params, cancellationToken);
        // Saving happens here, right after the operation, so operation implementations only change
        // tracked state and do not call SaveChanges themselves.
        await context.SaveChangesAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Builds the error message from the resolved type's name, the expected interface and the
    /// context type, so a missing per-context implementation is easy to locate.
    /// </summary>
    private static InvalidOperationException ContextMismatch(object resolved, Type expected) =>
        new($"Операция {resolved.GetType().Name} не реализует {expected.Name} для контекста {typeof(TDbContext).Name}. " +
            $"Доменный контракт объявлен, а реализация под этот контекст отсутствует.");

    /// <summary>
    /// An adapter that exposes a resultless operation as a result-bearing one with an object?
    /// result. It passes RequiresTransaction through unchanged.
    /// </summary>
    private sealed class ResultlessOperation<TParams>(IDbOperation<TDbContext, TParams> operation)
        : IDbOperation<TDbContext, TParams, object?>
    {
        public bool RequiresTransaction => operation.RequiresTransaction;

        public async Task<object?> ExecuteAsync(TDbContext context, TParams @params,
            CancellationToken cancellationToken)
        {
            await operation.ExecuteAsync(context, @params, cancellationToken);
            return null;
        }
    }
}
