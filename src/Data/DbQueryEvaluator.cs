using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data;

// Собирает IQueryable из выборки IQuery<,>; исполнением занимается AtomicDbAccess.
internal static class DbQueryEvaluator
{
    /// <summary>
    /// Reflection over interfaces runs once per query type; the result is shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> DeclaresSourceCache = new();

    // IQueryable<TEntity> под спецификацией без проекции и сортировки — для Any/CountAsync.
    public static IQueryable<TEntity> Filter<TDbContext, TEntity, TProjection>(
        IQuery<TEntity, TProjection> query, TDbContext context)
        where TDbContext : DbContext
        where TEntity : class
    {
        var entities = ResolveSource(query, context);

        if (query.Specification is not null)
            entities = entities.Where(query.Specification.Criteria);

        // Distinct here dedups entities, unlike DistinctResult, which dedups projected rows.
        return query.Distinct ? entities.Distinct() : entities;
    }

    public static IQueryable<TProjection> DeduplicatedResult<TDbContext, TEntity, TProjection>(
        IQuery<TEntity, TProjection> query, TDbContext context)
        where TDbContext : DbContext
        where TEntity : class =>
        Project(Filter(query, context), query).Distinct();

    // Собирает IQueryable<TProjection> по выборке.
    // Порядок: источник и спецификация, Distinct по сущностям, EntityOrder, limit, проекция, DistinctResult, ProjectionOrder.
    // limit ограничивает число строк ещё до маппинга.
    public static IQueryable<TProjection> Build<TDbContext, TEntity, TProjection>(
        IQuery<TEntity, TProjection> query, TDbContext context, int? limit = null)
        where TDbContext : DbContext
        where TEntity : class
    {
        // Take ограничивает строки ещё до проекции, и ProjectionOrder сортировал бы уже урезанный набор —
        // такое сочетание не допускается.
        if (limit is not null && query.ProjectionOrder is not null)
            throw new InvalidOperationException(
                $"Выборка {query.GetType().Name} задаёт ProjectionOrder, но ограничение количества " +
                $"применяется до маппинга — сортировка досталась бы уже урезанному набору. " +
                $"Перенесите сортировку в EntityOrder.");

        // DistinctResult после маппинга удаляет дубли, и строк осталось бы меньше, чем запрошено limit.
        if (limit is not null && query.DistinctResult)
            throw new InvalidOperationException(
                $"Выборка {query.GetType().Name} задаёт DistinctResult, но ограничение количества " +
                $"применяется до маппинга — после дедупликации результата осталось бы меньше строк, " +
                $"чем запрошено. Используйте Distinct на уровне сущностей либо пагинацию.");

        // Explicit type arguments are required because TDbContext cannot be inferred from the
        // call's arguments.
        var entities = Filter<TDbContext, TEntity, TProjection>(query, context);

        if (query.EntityOrder is not null)
            entities = query.EntityOrder(entities);

        // The limit is applied after EntityOrder, so Take picks the first rows in that order.
        if (limit is not null)
            entities = entities.Take(limit.Value);

        var projection = Project(entities, query);

        if (query.DistinctResult)
            projection = projection.Distinct();

        // ProjectionOrder comes last so that it sorts the deduplicated projected rows.
        return query.ProjectionOrder is not null ? query.ProjectionOrder(projection) : projection;
    }

    private static IQueryable<TProjection> Project<TEntity, TProjection>(
        IQueryable<TEntity> source, IQuery<TEntity, TProjection> query)
        where TEntity : class
    {
        if (query.Projection is null)
            return WithoutProjection<TEntity, TProjection>(source);

        return source.Select(query.Projection.Expression);
    }

    private static IQueryable<TEntity> ResolveSource<TDbContext, TEntity, TProjection>(
        IQuery<TEntity, TProjection> query, TDbContext context)
        where TDbContext : DbContext
        where TEntity : class
    {
        // A source declared for this exact context wins over the default set.
        if (query is IDbQuerySource<TDbContext, TEntity> typedQuery)
            return typedQuery.Source(context);

        // Объявленный источник с иным TDbContext — к нему можно прийти только через неверно подобранный обобщённый аргумент,
        // и молчаливый fallback на Set<TEntity> терял бы Include и настройки запроса без ошибки компиляции.
        if (DeclaresSource(query.GetType()))
            throw new InvalidOperationException(
                $"Выборка {query.GetType().Name} объявляет источник через IDbQuerySource, но не для " +
                $"контекста {typeof(TDbContext).Name}. Исполнение с этим контекстом отбросило бы " +
                $"Include и настройки запроса.");

        return context.Set<TEntity>();
    }

    // Результат проверки кешируется по типу выборки.
    private static bool DeclaresSource(Type queryType) =>
        DeclaresSourceCache.GetOrAdd(queryType, type => Array.Exists(type.GetInterfaces(), contract =>
            contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IDbQuerySource<,>)));

    /// <summary>
    /// With no projection, the cast is valid only when TEntity and TProjection are the same type.
    /// </summary>
    private static IQueryable<TProjection> WithoutProjection<TEntity, TProjection>(IQueryable<TEntity> source)
        where TEntity : class
    {
        if (typeof(TEntity) != typeof(TProjection))
            throw new InvalidOperationException(
                $"Выборка не задаёт Projection, а тип результата {typeof(TProjection).Name} не совпадает " +
                $"с типом сущности {typeof(TEntity).Name}. Задайте Projection или унаследуйтесь " +
                $"от Query<{typeof(TEntity).Name}>.");

        return (IQueryable<TProjection>) source;
    }
}
