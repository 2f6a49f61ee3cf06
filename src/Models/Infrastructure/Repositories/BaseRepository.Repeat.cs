using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Domain;

namespace telmeRex.ServicePlatform.Models.Infrastructure.Repositories;

/// <summary>
/// Обобщённый репозиторий поверх EF Core (CRUD и постраничная выборка).
/// </summary>
/// <typeparam name="T">Тип сущности.</typeparam>
[Obsolete("Репозитории заменены атомарной прослойкой работы с БД. Используйте telmeRex.ServicePlatform.Data.IAtomicDbAccess<TDbContext> с IDbQuery (выборки) и IDbOperation (изменения).")]
public abstract class BaseRepository<T> : IRepository<T>
    where T : BaseEntity
{
    #region Fields

    private DbContext _context;

    #endregion

    #region Methods

    /// <summary>
    /// Количество записей типа, заданного в <see cref="T"/>.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Общее количество записей.</returns>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        // Counts the whole table; no filter applies, so the total matches what GetPagedAsync pages
        // over.
        return await _context.Set<T>().CountAsync(cancellationToken);
    }

    /// <summary>
    /// Получить все записи типа, заданного в <see cref="T"/>.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Перечень записей.</returns>
    public async Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Loads every row into memory at once; on a large table this is a full scan and a full
        // materialisation.
        return await _context
            .Set<T>()
            .ToListAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Получить одну запись по предикату.
    /// </summary>
    /// <param name="func">Предикат фильтрации.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Найденная сущность или <c>null</c>, если не найдена.</returns>
    public async Task<T> GetAsync(Expression<Func<T, bool>> func, CancellationToken cancellationToken = default)
    {
        // Returns the first match in whatever order the database yields; with several matches the
        // result is not deterministic.
        return await _context.Set<T>().FirstOrDefaultAsync(func, cancellationToken);
    }

    /// <summary>
    /// Получить страницу записей с пагинацией.
    /// </summary>
    /// <param name="pageNumber">Номер страницы (с 1).</param>
    /// <param name="pageSize">Размер страницы.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Страница сущностей.</returns>
    public async Task<IEnumerable<T>> GetPagedAsync(int pageNumber, int pageSize,
        CancellationToken cancellationToken = default)
    {
        // Skip is pageSize * (pageNumber - 1): page 3 of size 10 skips 20 rows and takes rows
        // 21–30. Page 1 skips nothing; there is no OrderBy, so row order across pages depends on
        // the database.
        return await _context
            .Set<T>()
            .Skip(pageSize * (pageNumber - 1))
            .Take(pageSize)
            .ToListAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Получить записи по предикату.
    /// </summary>
    /// <param name="func">Предикат фильтрации.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Перечень отфильтрованных записей.</returns>
    public async Task<IEnumerable<T>> GetsAsync(Expression<Func<T, bool>>? func,
        CancellationToken cancellationToken = default)
    {
        // A null predicate returns every record.
        return await _context
            .Set<T>()
            .Where(func ?? (_ => true))
            .ToListAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Получить запись по идентификатору.
    /// </summary>
    /// <param name="id">Идентификатор записи.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Найденная сущность или <c>null</c>, если не найдена.</returns>
    public async Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Filters by Id through a query, so it always goes to the database and does not consult
        // entities already tracked by the context.
        return await _context.Set<T>().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
    }

    /// <summary>
    /// Добавить новую запись.
    /// </summary>
    /// <param name="entity">Сущность для добавления.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Добавленная сущность.</returns>
    public abstract Task<T> AddAsync(T entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Обновить существующую запись.
    /// </summary>
    /// <param name="entity">Сущность с обновлёнными данными.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public abstract Task UpdateAsync(T entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удалить запись. Сущность должна содержать корректный идентификатор.
    /// </summary>
    /// <param name="entity">Сущность для удаления.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public async Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        // ExecuteDeleteAsync deletes in the database immediately, without SaveChanges and without
        // touching the change tracker; only entity.Id is read, and a missing Id deletes nothing.
        await _context.Set<T>()
            .Where(e => e.Id == entity.Id)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Создать экземпляр репозитория на основе переданного контекста <see cref="DbContext"/>.
    /// </summary>
    /// <param name="context">Контекст базы данных.</param>
    protected BaseRepository(DbContext context)
    {
        // The context is held for the repository's lifetime, so the repository must not outlive
        // the context's scope.
        _context = context;
    }

    #endregion
}
