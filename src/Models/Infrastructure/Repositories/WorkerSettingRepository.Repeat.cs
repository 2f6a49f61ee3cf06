using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Domain.Entities;

namespace telmeRex.ServicePlatform.Models.Infrastructure.Repositories;

/// <summary>
/// Репозиторий настроек worker-процессов поверх контекста БД.
/// </summary>
public class WorkerSettingRepository<Context> : IWorkerSettingRepository
    where Context : DbContext
{
    #region Fields

    private Context _context;

    #endregion

    #region Methods

    /// <summary>
    /// Получить конфигурацию worker по имени.
    /// </summary>
    /// <param name="name">Имя worker.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public async Task<WorkerSetting> GetByNameAsync(string name, CancellationToken cancellationToken) =>
        await _context.Set<WorkerSetting>().FirstOrDefaultAsync(w => w.Name == name, cancellationToken);

    /// <summary>
    /// Обновить конфигурацию worker.
    /// </summary>
    /// <param name="setting">Настройка worker.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    public async Task UpdateAsync(WorkerSetting setting, CancellationToken cancellationToken)
    {
        // A single UPDATE issued directly in the database; it bypasses the change tracker and
        // needs no SaveChanges. Name is not written, and a row with no matching Id is left
        // unchanged without an error.
        await _context.Set<WorkerSetting>()
            .Where(e => e.Id == setting.Id)
            .ExecuteUpdateAsync(setters => setters
                    .SetProperty(p => p.IsEnabled, setting.IsEnabled)
                    .SetProperty(p => p.CronPeriodInterval, setting.CronPeriodInterval)
                    .SetProperty(p => p.LastStartTime, setting.LastStartTime)
                    .SetProperty(p => p.Status, setting.Status));
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Создать репозиторий на основе контекста базы данных.
    /// </summary>
    /// <param name="context">Контекст базы данных.</param>
    public WorkerSettingRepository(Context context)
    {
        // The repository shares the caller's context and its lifetime.
        _context = context;
    }

    #endregion
}
