/*
 * Reads and updates worker settings through a DbContext, finding a setting by exact name and
 * writing its run state straight to the database.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Domain.Entities;
using telmeRex.ServicePlatform.Models.Enums;
using System.Linq.Expressions;

namespace telmeRex.ServicePlatform.Models.Infrastructure.Repositories;

/// <summary>
/// Репозиторий настроек воркера
/// </summary>
public class WorkerSettingRepository<Context>(Context context) : IWorkerSettingRepository where Context : DbContext
{
    public async Task<WorkerSetting?> GetByNameAsync(string name, CancellationToken cancellationToken)
    {
        // Returns null when no setting has exactly this name.
        return await context.Set<WorkerSetting>().FirstOrDefaultAsync(w => w.Name == name, cancellationToken);
    }

    public async Task UpdateAsync(WorkerSetting setting, CancellationToken cancellationToken)
    {
        // Issues one UPDATE by Id that writes Status, IsEnabled, CronPeriodInterval and
        // LastStartTime, bypassing the change tracker; Name is not written and an unknown Id
        // updates nothing.
        await context.Set<WorkerSetting>().Where(w => w.Id == setting.Id)
            .ExecuteUpdateAsync(p => p
                    .SetProperty(p => p.IsEnabled, setting.IsEnabled)
                    .SetProperty(p => p.CronPeriodInterval, setting.CronPeriodInterval)
                    .SetProperty(p => p.LastStartTime, setting.LastStartTime)
                    .SetProperty(p => p.Status, setting.Status), 
                cancellationToken);
    }
}
