/*
 * Reads and writes WorkerSetting rows through an Entity Framework Core DbContext given by a
 * derived class, finding settings by name and saving changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Domain.Entities;

namespace telmeRex.ServicePlatform.Models.Infrastructure.Repositories
{
    public abstract class WorkerSettingRepository : IWorkerSettingRepository
    {
        private readonly DbContext _context;

        protected WorkerSettingRepository(DbContext context, ILogger<WorkerSettingRepository> logger)
        {
            _context = context;
        }

        public async Task<WorkerSetting?> GetByNameAsync(string name, CancellationToken cancellationToken)
        {
            // Returns the first setting whose Name matches, or null if none does.
            return await _context.Set<WorkerSetting>()
                .FirstOrDefaultAsync(w => w.Name == name, cancellationToken);
        }

        public async Task UpdateAsync(WorkerSetting setting, CancellationToken cancellationToken)
        {
            // Update attaches an untracked entity and marks every property modified, so saving
            // writes all columns.
            _context.Set<WorkerSetting>().Update(setting);
            await _context.SaveChangesAsync();
        }
    }
}
