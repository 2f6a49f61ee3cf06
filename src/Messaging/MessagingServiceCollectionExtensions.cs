/*
 * Binds the outbox and dead-letter options, maps MessagingDbContext to the service's concrete
 * context, and starts both background workers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace telmeRex.ServicePlatform.Messaging;

public static class MessagingServiceCollectionExtensions
{
	/// <summary>
	/// Registers outbox processing (<see cref="OutboxProcessor"/> + <see cref="DeadLetterReprocessor"/>)
	/// as a <see cref="BackgroundService"/>. Configuration is bound from the
	/// <c>Messaging:Outbox</c> and <c>Messaging:DeadLetter</c> sections.
	/// Requires <typeparamref name="TContext"/> to already be registered.
	/// </summary>
	public static IServiceCollection AddOutbox<TContext>(this IServiceCollection services, IConfiguration configuration)
		where TContext : MessagingDbContext
	{
		services.Configure<OutboxProcessorOptions>(configuration.GetSection("Messaging:Outbox"));
		services.Configure<DeadLetterReprocessorOptions>(configuration.GetSection("Messaging:DeadLetter"));

		// Scoped alias: resolving MessagingDbContext in a scope returns that scope's TContext,
		// which is how OutboxProcessor reads the service's own tables.
		services.AddScoped<MessagingDbContext>(sp => sp.GetRequiredService<TContext>());

		services.AddHostedService<OutboxProcessor>();
		services.AddHostedService<DeadLetterReprocessor>();

		return services;
	}
}
