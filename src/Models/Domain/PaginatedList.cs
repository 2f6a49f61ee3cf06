/*
 * Holds one page of entities with the page number and totals and derives whether earlier or later
 * pages exist. CreateAsync fills it from a repository with one count query and one page query.
 * These are separate calls, so the total and the page can disagree if rows change between them.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Interfaces;

namespace telmeRex.ServicePlatform.Models.Domain;

/// <summary>
/// Пагинация данных
/// </summary>
public class PaginatedList<T>
    where T : BaseEntity
{
    /// <summary>
    /// Список записей по странице
    /// </summary>
    public List<T> Items { get; }

    /// <summary>
    /// Номер страницы
    /// </summary>
    public int PageNumber { get; }

    /// <summary>
    /// Кол-во всех страниц
    /// </summary>
    public int TotalPages { get; }

    /// <summary>
    /// Общее кол-во записей
    /// </summary>
    public int TotalCount { get; }

    public PaginatedList(List<T> items, int count, int pageNumber, int pageSize)
    {
        PageNumber = pageNumber;
        // Rounds up so a partial last page counts: 25 records at size 10 give 3 pages, and 0
        // records give 0.
        TotalPages = (int)Math.Ceiling(count / (double)pageSize);
        TotalCount = count;
        Items = items;
    }

    public bool HasPreviousPage => PageNumber > 1;

    /// <summary>
    /// With no records TotalPages is 0, so page 1 has no next page.
    /// </summary>
    public bool HasNextPage => PageNumber < TotalPages;

    /// <summary>
    /// Получение данных с пагинацией
    /// </summary>
    /// <param name="repository">Репозиторий запрашиваемой сущности из которой требуется выполнить запрос</param>
    /// <param name="pageNumber">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    [Obsolete("Использует устаревший IRepository<T>. Используйте telmeRex.ServicePlatform.Data.IAtomicDbAccess<TDbContext>.PagedAsync, возвращающий PagedResult<TProjection>.")]
    public static async Task<PaginatedList<T>> CreateAsync(IRepository<T> repository, int pageNumber, int pageSize, CancellationToken cancellationToken = default)
    {
        var count = await repository.CountAsync(cancellationToken);
        // The repository's page numbering is 1-based as well, so pageNumber passes through
        // unchanged.
        var items = (await repository.GetPagedAsync(pageNumber, pageSize, cancellationToken)).ToList();

        return new PaginatedList<T>(items, count, pageNumber, pageSize);
    }
}
