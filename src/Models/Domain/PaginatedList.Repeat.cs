using telmeRex.ServicePlatform.Interfaces;

namespace telmeRex.ServicePlatform.Models.Domain
{
    /// <summary>
    /// Список элементов с информацией о пагинации.
    /// </summary>
    /// <typeparam name="T">Тип сущности списка.</typeparam>
    public class PaginatedList<T> where T : BaseEntity
    {
        /// <summary>
        /// Элементы текущей страницы.
        /// </summary>
        public List<T> Items { get; }

        /// <summary>
        /// Номер текущей страницы.
        /// </summary>
        public int PageNumber { get; }

        /// <summary>
        /// Общее количество страниц.
        /// </summary>
        public int TotalPages { get; }

        /// <summary>
        /// Общее количество элементов.
        /// </summary>
        public int TotalCount { get; }

        /// <summary>
        /// Признак наличия предыдущей страницы.
        /// </summary>
        public bool HasPreviousPage => PageNumber > 1;

        /// <summary>
        /// Признак наличия следующей страницы.
        /// </summary>
        public bool HasNextPage => PageNumber < TotalPages;

        /// <summary>
        /// Создать экземпляр списка с информацией о пагинации.
        /// </summary>
        /// <param name="items">Элементы списка.</param>
        /// <param name="count">Общее количество элементов.</param>
        /// <param name="pageNumber">Номер текущей страницы.</param>
        /// <param name="pageSize">Размер страницы.</param>
        public PaginatedList(List<T> items, int count, int pageNumber, int pageSize)
        {
            PageNumber = pageNumber;
            // The division is done in double so the ceiling rounds up: 25 items at size 10 give 3
            // pages. A count of 0 gives 0 pages, and a pageSize of 0 makes the cast undefined.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);
            TotalCount = count;
            Items = items;
        }

        /// <summary>
        /// Создать <see cref="PaginatedList{T}"/> на основе репозитория.
        /// </summary>
        /// <param name="repository">Репозиторий с сущностями.</param>
        /// <param name="pageNumber">Номер страницы (с 1).</param>
        /// <param name="pageSize">Размер страницы.</param>
        /// <param name="cancellationToken">Токен отмены операции.</param>
        [Obsolete("Использует устаревший IRepository<T>. Используйте telmeRex.ServicePlatform.Data.IAtomicDbAccess<TDbContext>.PagedAsync, возвращающий PagedResult<TProjection>.")]
        public static async Task<PaginatedList<T>> CreateAsync(IRepository<T> repository, int pageNumber, int pageSize,
            CancellationToken cancellationToken = default)
        {
            // Count and page are two separate queries, so rows written between them can make
            // TotalCount disagree with Items.
            var count = await repository.CountAsync(cancellationToken);
            // Materialised to a List because the constructor takes List<T>.
            var items = (await repository.GetPagedAsync(pageNumber, pageSize, cancellationToken)).ToList();
            return new PaginatedList<T>(items, count, pageNumber, pageSize);
        }
    }
}
