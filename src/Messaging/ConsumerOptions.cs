namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Per-service overrides applied on top of the RabbitMQ transport defaults.
/// </summary>
public sealed class ConsumerOptions
{
	/// <summary>Bound on messages handled concurrently by the listener pipeline.</summary>
	public int? ConcurrentMessageLimit { get; set; }

	/// <summary>Prefetch of the listened endpoints.</summary>
	public ushort? PrefetchCount { get; set; }

	/// <summary>Further tweak of the RabbitMQ listen endpoints.</summary>
	public Action<Wolverine.RabbitMQ.RabbitMqListenerConfiguration>? ConfigureListener { get; set; }

	/// <summary>Escape hatch for Wolverine options configured outside the platform's concerns.</summary>
	public Action<Wolverine.WolverineOptions>? ConfigureWolverine { get; set; }
}
