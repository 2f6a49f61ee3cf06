/*
 * Base background service that runs a subclass's ExecuteExternalAsync on a cron schedule. Each
 * loop iteration opens a new DI scope and fetches worker settings by Name from
 * IWorkerSettingRepository. It runs the work when the rules allow, saves LastStartTime and
 * ReadyForNewTask, then sleeps until the next cron occurrence. Any failure is logged, waits
 * ErrorDelay, and forces a run on the next iteration. Cancellation during any wait ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Models.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Cronos;

namespace telmeRex.ServicePlatform.Worker
{
    public abstract class BaseWorker : BackgroundService
    {
        /// <summary>
        /// Set only by the catch block, it makes the next iteration run the work even if the worker
        /// is disabled or its status does not allow a start.
        /// </summary>
        private bool _isError = false;
        protected readonly IServiceProvider _serviceProvider;
        protected readonly ILogger _logger;

        protected abstract string Name { get; }
        /// <summary>
        /// A protected field, so subclasses can change the 60-second wait after a failure.
        /// </summary>
        protected TimeSpan ErrorDelay = TimeSpan.FromSeconds(60);
        public BaseWorker(IServiceProvider serviceProvider, ILogger logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs outside the loop's try, so a failure here ends ExecuteAsync instead of being
            // retried.
            await SetDefaultStatus(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // A new scope per iteration keeps scoped services, such as the repository and
                // whatever the subclass resolves, from living across runs.
                AsyncServiceScope scope = _serviceProvider.CreateAsyncScope();
                try
                {
                    var workerSettingRepository = scope.ServiceProvider.GetRequiredService<IWorkerSettingRepository>();
                    try
                    {
                        var workerSettings = await workerSettingRepository.GetByNameAsync(Name, stoppingToken);
                        // Missing settings go to the catch path, which retries after ErrorDelay
                        // with _isError set.
                        if (workerSettings == null) throw new NullReferenceException("Empty worker settings by name: " + Name);
                        // Example: IsEnabled false with status ReadyForNewTask and no prior error
                        // skips the work and only schedules the next wake-up.
                        if ((workerSettings.IsEnabled && (workerSettings.Status == WorkerStatus.NotStarted || workerSettings.Status == WorkerStatus.ReadyForNewTask)) || _isError)
                        {
                            _isError = false;
                            // Captured before the work, so LastStartTime records when the run
                            // began rather than when it ended.
                            var lastStartTime = DateTime.UtcNow;
                            await ExecuteExternalAsync(scope, stoppingToken);
                            workerSettings.LastStartTime = lastStartTime;
                            workerSettings.Status = WorkerStatus.ReadyForNewTask;
                            await workerSettingRepository.UpdateAsync(workerSettings, stoppingToken);
                        }

                        DateTime nowTime = DateTime.UtcNow;
                        // Parsing happens on every iteration, so a changed CronPeriodInterval
                        // takes effect at the next wake-up, and an invalid expression goes to the
                        // catch path.
                        var cronExpression = CronExpression.Parse(workerSettings.CronPeriodInterval);
                        var dateTime = cronExpression.GetNextOccurrence(nowTime);
                        _logger.LogInformation("The next launch of worker is scheduled for - " + dateTime?.ToString("u"));
                        // A false result means stoppingToken fired; break leaves the loop, and the
                        // finally block still disposes the scope.
                        var isDelaySuccessful = await DelayAsync(dateTime.Value - nowTime, stoppingToken);
                        if (!isDelaySuccessful) break;
                    }
                    catch (Exception ex)
                    {
                        _isError = true;
                        _logger.LogError("Error worker: {ex}", ex.ToString());
                        var isDelaySuccessful = await DelayAsync(ErrorDelay, stoppingToken);
                        if (!isDelaySuccessful) break;
                    }
                }
                finally
                {
                    // Disposal runs on every exit from the iteration, including break and the
                    // error path.
                    await scope.DisposeAsync();
                }
            }
        }
        protected async Task SetDefaultStatus(CancellationToken stoppingToken)
        {
            AsyncServiceScope scope = _serviceProvider.CreateAsyncScope();
            try
            {
                var workerSettingRepository = scope.ServiceProvider.GetRequiredService<IWorkerSettingRepository>();
                var workerSettings = await workerSettingRepository.GetByNameAsync(Name, stoppingToken);
                // Missing settings are skipped here without error, and the main loop then fails on
                // them.
                if (workerSettings != null)
                {
                    workerSettings.Status = WorkerStatus.NotStarted;
                    await workerSettingRepository.UpdateAsync(workerSettings, stoppingToken);
                }
            }
            finally
            {
                await scope.DisposeAsync();
            }
        }
        protected async Task<bool> DelayAsync(TimeSpan time, CancellationToken stoppingToken)
        {
            try
            {
                // Only TaskCanceledException is caught, so cancellation is reported as false while
                // other exceptions propagate to the caller.
                await Task.Delay(time, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // The doubled braces leave {time} as a structured-log placeholder, filled with the
                // local time.
                _logger.LogInformation($"Process was stopped by {nameof(stoppingToken)} at: {{time}}", DateTimeOffset.Now);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Receives the iteration's scope, which stays alive until after the settings update that
        /// follows the work.
        /// </summary>
        protected abstract Task ExecuteExternalAsync(AsyncServiceScope scope, CancellationToken stoppingToken);
    }
}
