using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace telmeRex.ServicePlatform.Interfaces
{
    /// <summary>
    /// Репозиторий-паттерн для работы со списками, пагинацией и единичными объектами.
    /// </summary>
    [Obsolete("Репозитории заменены атомарной прослойкой работы с БД. " +
              "Используйте telmeRex.ServicePlatform.Data.IAtomicDbAccess<TDbContext> с IDbQuery (выборки) и IDbOperation (изменения).")]
    public interface IRepository<T>
        where T: class
    {
        /// <summary>
        /// Получить объект по идентификатору.
        /// </summary>
        /// <param name="id">Идентификатор объекта</param>
        /// <returns>Найденный объект или null</returns>
        Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Получить все объекты.
        /// </summary>
        /// <returns>Список объектов</returns>
        Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Добавить новый объект.
        /// </summary>
        /// <param name="entity">Добавляемый объект</param>
        /// <returns>Добавленный объект</returns>
        Task<T> AddAsync(T entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Обновить существующий объект.
        /// </summary>
        /// <param name="entity">Объект для обновления</param>
        Task UpdateAsync(T entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Удалить объект.
        /// </summary>
        /// <param name="entity">Объект для удаления</param>
        Task DeleteAsync(T entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Получить количество объектов
        /// </summary>
        Task<int> CountAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Получить объекты с пагинацией.
        /// </summary>
        /// <param name="pageNumber">Номер страницы (начиная с 1)</param>
        /// <param name="pageSize">Количество элементов на странице</param>
        /// <returns>Коллекция объектов</returns>
        Task<IEnumerable<T>> GetPagedAsync(int pageNumber, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a single match for the predicate or null.
        /// </summary>
        Task<T?> GetAsync(Expression<Func<T, bool>> func, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns every match for the predicate.
        /// </summary>
        Task<IEnumerable<T>> GetsAsync(Expression<Func<T, bool>> func, CancellationToken cancellationToken = default);
    }
}
