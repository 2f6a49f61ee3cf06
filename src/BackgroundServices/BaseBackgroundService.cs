/*
 * Runs a derived service's work repeatedly with a pause between runs. Each tick opens a fresh DI
 * scope, resolves an ILogger for the concrete type, times ExecuteInternalAsync and logs its start,
 * finish or error. Settings come from the BackgroundServices:{class name} configuration section
 * and are read once in the constructor, so a missing section fails at construction rather than at
 * the first tick. The generic variant also binds a ServiceConfig subsection into Config and wraps
 * each tick in a telemetry activity; the non-generic variant does neither.
 */
using System.Diagnostics; 
using System.Diagnostics.Metrics; 
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration; 
using Microsoft.Extensions.DependencyInjection; 
using Microsoft.Extensions.Hosting; 
using Microsoft.Extensions.Logging; 
using telmeRex.ServicePlatform.Exceptions; 
using telmeRex.ServicePlatform.Logging;
using telmeRex.ServicePlatform.OpenTelemetry;
using telmeRex.ServicePlatform.Utils;

namespace telmeRex.ServicePlatform.BackgroundServices;

public class BackgroundServiceConfiguration
{
    /// <summary>
    /// This is the pause after each tick ends, not a fixed period: with a 5-minute interval and a
    /// 2-minute run, ticks start 7 minutes apart.
    /// </summary>
    public TimeSpan Interval { get; set; }
}

public abstract class BaseBackgroundService<T> : BackgroundService where T : class
{
    private readonly ApplicationServiceNames _entryServiceName;
    private readonly string _otName;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Type _loggerType;
    private readonly string _serviceName;
    private readonly BackgroundServiceConfiguration _currentConfig;
    protected PlatformTelemetry PlatformTelemetry;
    /// <summary>
    /// Bound from BackgroundServices:{class name}:ServiceConfig. It is never null after
    /// construction, because a missing section throws.
    /// </summary>
    protected T Config { get; }
    
    protected BaseBackgroundService(IConfiguration configuration, PlatformTelemetry platformTelemetry, IServiceScopeFactory scopeFactory)
    {
        _entryServiceName = ApplicationServiceName.FromEntryAssembly();
        _scopeFactory = scopeFactory;
        var type = GetType();
        // ILogger<T> is built for the runtime type, so log entries carry the derived class's
        // category rather than the base class's.
        _loggerType = typeof(ILogger<>).MakeGenericType(type);
        _serviceName = type.Name;

        // The section key uses GetType().Name, so renaming the derived class changes which
        // configuration section it needs.
        IConfigurationSection serviceConfig = configuration.GetSection($@"BackgroundServices:{_serviceName}");
        _currentConfig = serviceConfig.Get<BackgroundServiceConfiguration>() ?? throw new NoBaseConfigForServiceException(_serviceName);
        
        Config = configuration.GetSection($@"BackgroundServices:{_serviceName}:ServiceConfig").Get<T>() ?? throw new NoSpecificServiceConfigException(_serviceName);
        
        PlatformTelemetry = platformTelemetry;
        // Prefix for the per-tick activity names, which become "{prefix}.tick".
        _otName = $"{_entryServiceName.PascalCase}.{_serviceName}";
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        // A short-lived scope used only to resolve the logger for the start message.
        using (var scope = _scopeFactory.CreateScope())
        {
            var loggerGeneric = scope.ServiceProvider.GetRequiredService(_loggerType);
            BackgroundServiceMessages.BackgroundServiceIsStarting((ILogger)loggerGeneric, _serviceName);
        }
        
        while (!token.IsCancellationRequested)
        {
            // StartActivity returns null when nothing listens to the source, hence the
            // null-conditional tag call.
            using (var tickActivity = PlatformTelemetry.ActivitySource.StartActivity($"{_otName}.tick"))
                
            {
                tickActivity?.SetTag("telmerex.background_service", $"{_otName}.tick");
                
                // A new scope per tick gives the scoped services that ExecuteInternalAsync
                // resolves from the provider a fresh lifetime, which ends with the tick.
                using (var scope = _scopeFactory.CreateScope())
                {
                    ILogger logger = (ILogger)scope.ServiceProvider.GetRequiredService(_loggerType);
                    try
                    {
                        BackgroundServiceMessages.BackgroundServiceIsRunning(logger, _serviceName, DateTimeOffset.Now);

                        var stopwatch = new Stopwatch();
                        stopwatch.Start(); 
                        // The derived work gets the scope's provider and the stopping token. A
                        // throw skips the finished log, so measured times cover only runs that
                        // completed.
                        await ExecuteInternalAsync(scope.ServiceProvider, token);
                        stopwatch.Stop(); 
                        
                        BackgroundServiceMessages.BackgroundServiceFinished(logger, _serviceName, stopwatch.Elapsed);
                        
                    }
                    catch (Exception ex)
                    {
                        // Catching every exception keeps the loop alive. A cancellation exception
                        // thrown by the work is also logged here as an error, and the loop then
                        // ends at its condition.
                        BackgroundServiceMessages.BackgroundServiceThrowsAnError(logger, _serviceName, ex.GetType().ToString(), ex.ToString());
                    }
                    
                    // The delay runs even after a failure; cancellation during the delay ends it
                    // without throwing, so the loop exits and the stop message below is logged.
                    await Task.Delay(_currentConfig.Interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                } 
            } 
            

        }
        
        using (var scope = _scopeFactory.CreateScope())
        {
            var loggerGeneric = scope.ServiceProvider.GetRequiredService(_loggerType);
            BackgroundServiceMessages.BackgroundServiceStopped((ILogger)loggerGeneric, _serviceName);
        }
    }
    
    /// <summary>
    /// Implement the per-tick work here. Resolve scoped dependencies from serviceProvider rather
    /// than the constructor, since the provider belongs to the tick's scope.
    /// </summary>
    protected abstract Task ExecuteInternalAsync(IServiceProvider serviceProvider, CancellationToken stoppingToken);
}

/// <summary>
/// Use generic base background service instead <see cref="BaseBackgroundService{T}"/>
/// </summary>
public abstract class BaseBackgroundService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Type _loggerType;
    private readonly string _serviceName;
    private readonly BackgroundServiceConfiguration _currentConfig;

    /// <summary>
    /// Same setup as the generic class, without the ServiceConfig binding and telemetry; only the
    /// Interval section is required.
    /// </summary>
    protected BaseBackgroundService(IConfiguration configuration, IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        var type = GetType();
        _loggerType = typeof(ILogger<>).MakeGenericType(type);
        _serviceName = type.Name;
        
        IConfigurationSection serviceConfig = configuration.GetSection($"BackgroundServices:{_serviceName}");
        _currentConfig = serviceConfig.Get<BackgroundServiceConfiguration>() ?? throw new NoBaseConfigForServiceException(_serviceName);
    }
    
    protected override async Task ExecuteAsync(CancellationToken token)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var loggerGeneric = scope.ServiceProvider.GetRequiredService(_loggerType);
            BackgroundServiceMessages.BackgroundServiceIsStarting((ILogger)loggerGeneric, _serviceName);
        }
        
        while (!token.IsCancellationRequested)
        {
            // One scope per tick, as in the generic version, but with no activity around it.
            using (var scope = _scopeFactory.CreateScope())
            {
                ILogger logger = (ILogger)scope.ServiceProvider.GetRequiredService(_loggerType);
                try
                {
                    BackgroundServiceMessages.BackgroundServiceIsRunning(logger, _serviceName, DateTimeOffset.Now);

                    var stopwatch = new Stopwatch(); 
                    stopwatch.Start(); 
                    await ExecuteInternalAsync(scope.ServiceProvider, token);
                    stopwatch.Stop();
                    
                    BackgroundServiceMessages.BackgroundServiceFinished(logger, _serviceName, stopwatch.Elapsed);
                    
                }
                catch (Exception ex)
                {
                    BackgroundServiceMessages.BackgroundServiceThrowsAnError(logger, _serviceName, ex.GetType().ToString(), ex.ToString());
                }
                
                // Same as the generic version: cancellation here ends the loop and the stop is
                // logged.
                await Task.Delay(_currentConfig.Interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
        
        using (var scope = _scopeFactory.CreateScope())
        {
            var loggerGeneric = scope.ServiceProvider.GetRequiredService(_loggerType);
            BackgroundServiceMessages.BackgroundServiceStopped((ILogger)loggerGeneric, _serviceName);
        }
    }
    
    /// <summary>
    /// Per-tick work, run inside that tick's scope.
    /// </summary>
    protected abstract Task ExecuteInternalAsync(IServiceProvider serviceProvider, CancellationToken stoppingToken);
}
