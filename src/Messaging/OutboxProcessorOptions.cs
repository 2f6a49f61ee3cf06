/*
 * Outbox tuning: seconds between polls, rows per cycle, and failures before dead-lettering.
 */
namespace telmeRex.ServicePlatform.Messaging;

public class OutboxProcessorOptions
{
	public int PollingIntervalSeconds { get; set; } = 5;

	public int BatchSize { get; set; } = 50;

	public int MaxRetries { get; set; } = 5;
}
