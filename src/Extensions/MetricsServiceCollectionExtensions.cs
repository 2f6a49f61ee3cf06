/*
 * Registers a metrics service so that TImplementation and TInterface resolve to one shared
 * singleton instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using telmeRex.ServicePlatform.Metric;

namespace telmeRex.ServicePlatform.Extensions;
public static class MetricsServiceCollectionExtensions
{
    public static IServiceCollection RegisterPlatformMetrics<TInterface, TImplementation>(this IServiceCollection services)
        where TInterface : class, IMetricsService
        where TImplementation : class, TInterface
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps an existing registration of the implementation, and the interface factory
        // forwards to that instance.
        services.TryAddSingleton<TImplementation>();
        services.AddSingleton<TInterface>(sp => sp.GetRequiredService<TImplementation>());

        return services;
    }
}
