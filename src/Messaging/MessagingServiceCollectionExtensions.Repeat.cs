/*
 * Registers the outbox and dead-letter background workers, binds their options from the
 * Messaging:Outbox and Messaging:DeadLetter configuration sections, and makes the application's
 * own context resolvable as MessagingDbContext.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Методы расширения для регистрации инфраструктуры обмена событиями.
/// </summary>
public static class MessagingServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует outbox-инфраструктуру.
    /// </summary>
    /// <param name="services">Коллекция сервисов.</param>
    /// <param name="configuration">Конфигурация AppSettings.</param>
    public static IServiceCollection AddOutbox<TContext>(this IServiceCollection services, IConfiguration configuration)
        where TContext : MessagingDbContext
    {
        services.Configure<OutboxProcessorOptions>(configuration.GetSection("Messaging:Outbox"));
        services.Configure<DeadLetterReprocessorOptions>(configuration.GetSection("Messaging:DeadLetter"));
        
        // DeadLetterReprocessor resolves MessagingDbContext from its scope, so this maps it to the
        // caller's TContext. TContext must already be registered, since GetRequiredService throws
        // otherwise.
        services.AddScoped<MessagingDbContext>(sp => sp.GetRequiredService<TContext>());
        
        services.AddHostedService<OutboxProcessor>();
        services.AddHostedService<DeadLetterReprocessor>();
        
        return services;
    }
}
