/*
 * Loads a worker setting by its name and saves changes to a setting; a name with no match yields
 * null.
 */
using telmeRex.ServicePlatform.Models.Domain.Entities;

namespace telmeRex.ServicePlatform.Interfaces;

public interface IWorkerSettingRepository
{
    Task<WorkerSetting?> GetByNameAsync(string name, CancellationToken cancellationToken);
    Task UpdateAsync(WorkerSetting setting, CancellationToken cancellationToken);
}
