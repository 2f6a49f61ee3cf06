/*
 * Generic base for entity repositories over an EF Core DbContext, where each read runs a query on
 * context.Set<T>() and returns materialized results. Entities are found by Guid Id from
 * BaseEntity. Deletion runs as a direct database statement, while adding and updating are left to
 * subclasses. The class is marked obsolete in favour of IAtomicDbAccess.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Domain;
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Models.Infrastructure.Repositories;

/// <summary>
/// Базовый generic-репозиторий с основными операциями для любой сущности.
/// </summary>
[Obsolete("Репозитории заменены атомарной прослойкой работы с БД. Используйте telmeRex.ServicePlatform.Data.IAtomicDbAccess<TDbContext> с IDbQuery (выборки) и IDbOperation (изменения).")]
public abstract class BaseRepository<T>(DbContext context) : IRepository<T> where T : BaseEntity
{
    /// <summary>
    /// Возвращает количество записей в репозитории.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        return await context.Set<T>().CountAsync(cancellationToken);
    }

    /// <summary>
    /// Возвращает список всех записей из репозитория.
    /// </summary>
    public async Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await context.Set<T>().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Возвращает одну запись по условию из репозитория.
    /// </summary>
    /// <param name="func">Условие отбора</param>
    public async Task<T> GetAsync(Expression<Func<T, bool>> func, CancellationToken cancellationToken = default)
    {
        // Returns null when nothing matches, even though the return type is not marked nullable.
        return await context.Set<T>().FirstOrDefaultAsync(func, cancellationToken);
    }

    /// <summary>
    /// Возвращает список записей с пагинацией.
    /// </summary>
    /// <param name="pageNumber">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    public async Task<IEnumerable<T>> GetPagedAsync(int pageNumber, int pageSize, CancellationToken cancellationToken = default)
    {
        // Page numbers start at 1: page 3 of size 10 skips 20 rows and takes 10. The query has no
        // ordering, so which rows land on a page is up to the database.
        return await context.Set<T>()
            .Skip(pageSize * (pageNumber - 1))
            .Take(pageSize)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Возвращает список записей из репозитория по условию.
    /// </summary>
    /// <param name="func">Условие отбора</param>
    public async Task<IEnumerable<T>> GetsAsync(Expression<Func<T, bool>> func, CancellationToken cancellationToken = default)
    {
        // The predicate is an expression tree, so EF Core translates it to SQL and it must use
        // only translatable constructs.
        return await context.Set<T>().Where(func).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Возвращает запись по идентификатору.
    /// </summary>
    public async Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await context.Set<T>().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
    }

    /// <summary>
    /// Обновляет существующую запись в репозитории.
    /// </summary>
    public abstract Task UpdateAsync(T entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет запись из репозитория.
    /// </summary>
    public async Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        // ExecuteDeleteAsync runs the DELETE at once, without SaveChanges or the change tracker,
        // matching only on Id; a missing row deletes nothing and raises no error.
        await context.Set<T>().Where(e => e.Id == entity.Id).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Добавляет новую запись в репозиторий.
    /// </summary>
    public abstract Task<T> AddAsync(T entity, CancellationToken cancellationToken = default);
}
