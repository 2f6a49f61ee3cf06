/*
 * Asks the RabbitMQ transport in the wolverine runtime's options for its own health probe and maps
 * the probe's status onto a HealthCheckResult, but only after the readiness flag reports a start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Wolverine.Runtime;
using Wolverine.Transports;

namespace telmeRex.ServicePlatform.Messaging.HealthChecks;

/// <summary>
/// Reports the state of the wolverine RabbitMQ connection. Unhealthy until the connection
/// has been established, degraded when the transport reports problems, otherwise healthy.
/// </summary>
internal sealed class RabbitMqHealthCheck(IWolverineRuntime runtime, WolverineReadiness readiness)
    : IHealthCheck
{
    /// <summary>
    /// Registration name the setup code uses when adding this check.
    /// </summary>
    public const string Name = "rabbitmq";

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        if (!readiness.IsStarted)
        {
            return HealthCheckResult.Unhealthy("RabbitMQ connection has not been established yet");
        }

        try
        {
            var transport = runtime.Options.Transports.GetOrCreate<Wolverine.RabbitMQ.Internal.RabbitMqTransport>();
            var result = await transport.BuildHealthCheck(runtime).CheckHealthAsync(cancellationToken);

            // Any non-healthy transport status becomes Degraded, so only a missing start makes the
            // check Unhealthy.
            return result.Status == TransportHealthStatus.Healthy
                ? HealthCheckResult.Healthy(result.Message)
                : HealthCheckResult.Degraded(result.Message);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The filter lets cancellation propagate; any other probe failure is reported as
            // Degraded with the exception attached.
            return HealthCheckResult.Degraded("RabbitMQ health check failed", e);
        }
    }
}
