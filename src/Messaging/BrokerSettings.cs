/*
 * Lets the host start while RabbitMQ is down. StartAsync returns at once, and a background task
 * probes the broker by opening a connection, retrying after each retry delay (5 seconds by
 * default). Once the probe succeeds, the task starts the wrapped Wolverine service and marks
 * readiness. Any start failure other than shutdown is logged as critical and stops the
 * application. StopAsync cancels the background task, waits for it, and stops Wolverine only if
 * its start was attempted and has finished.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Wolverine;
using Wolverine.RabbitMQ;

namespace telmeRex.ServicePlatform.Messaging;

internal sealed record RabbitMqConnectionSettings(
    string Host,
    int Port,
    string VirtualHost,
    string Username,
    string Password)
{
    public string Address => $"rabbitmq://{Host}:{Port}/{(VirtualHost == "/" ? string.Empty : VirtualHost)}";

    public ConnectionFactory CreateConnectionFactory()
    {
        var factory = new ConnectionFactory
        {
            HostName = Host,
            Port = Port,
            VirtualHost = VirtualHost
        };

        // Credentials are assigned only when non-null; otherwise the ConnectionFactory keeps its
        // own defaults.
        if (Username != null)
        {
            factory.UserName = Username;
        }

        if (Password != null)
        {
            factory.Password = Password;
        }

        return factory;
    }
    
    
}

/// <summary>
/// Открывает соединения Wolverine, когда приложение уже запускается.
/// Сам Wolverine при недоступном брокере приложение убил бы.
/// </summary>
internal sealed class DeferredWolverineStart : IHostedService
{
    private readonly TimeSpan _retryDelay;
    private readonly IHostedService _wolverine;
    private readonly RabbitMqConnectionSettings _settings;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<DeferredWolverineStart> _logger;
    private readonly WolverineReadiness _readiness;
    /// <summary>
    /// When supplied, replaces the built-in probe loop in WaitForBrokerAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task> _waitForBroker;
    /// <summary>
    /// Cancelled by StopAsync. It is the only token the background start sees, so it is separate
    /// from the host's startup token.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private Task _starting = Task.CompletedTask;
    /// <summary>
    /// Set on the background task and read in StopAsync, hence volatile.
    /// </summary>
    private volatile bool _wolverineStartAttempted;

    public DeferredWolverineStart(
        IHostedService wolverine,
        RabbitMqConnectionSettings settings,
        IHostApplicationLifetime lifetime,
        ILogger<DeferredWolverineStart> logger,
        WolverineReadiness readiness,
        TimeSpan? retryDelay = null,
        Func<CancellationToken, Task>? waitForBroker = null)
    {
        _wolverine = wolverine;
        _settings = settings;
        _lifetime = lifetime;
        _logger = logger;
        _readiness = readiness;
        _waitForBroker = waitForBroker;
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(5);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Connecting to RabbitMQ {Address}", _settings.Address);
        // Runs with CancellationToken.None, so host startup neither waits for nor cancels the
        // broker wait. Only _stopping can end it.
        _starting = Task.Run(StartInBackgroundAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling first makes a pending broker wait or Wolverine start end before the task is
        // awaited.
        await _stopping.CancelAsync();

        try
        {
            // The wait is bounded by the host's stop token. If that runs out first, the
            // cancellation is swallowed and _starting may still be running.
            await _starting.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }

        // The broker was never reached before shutdown, so there is nothing to stop.
        if (!_wolverineStartAttempted)
        {
            return;
        }

        // Reached when the stop token ran out while the start was still running; Wolverine is left
        // as it is.
        if (!_starting.IsCompleted)
        {
            _logger.LogWarning("Wolverine was still starting when the application stopped, it is not stopped explicitly");
            return;
        }

        try
        {
            await _wolverine.StopAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Wolverine did not stop in the time allowed");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Wolverine failed to stop");
        }
    }

    private async Task StartInBackgroundAsync()
    {
        var token = _stopping.Token;

        try
        {
            await (_waitForBroker?.Invoke(token) ?? WaitForBrokerAsync(token));

            // Set before the start call, so StopAsync also stops a Wolverine whose start began but
            // then failed.
            _wolverineStartAttempted = true;
            await _wolverine.StartAsync(token);
            _readiness.MarkStarted();
            _logger.LogInformation("RabbitMQ connected: {Address}", _settings.Address);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Reached by any failure other than a cancellation caused by _stopping, including
            // errors from an injected wait function.
            _logger.LogCritical(
                exception,
                "Messaging failed to start for RabbitMQ {Address}, stopping the application",
                _settings.Address);
            _lifetime.StopApplication();
        }
    }

    private async Task WaitForBrokerAsync(CancellationToken token)
    {
        var factory = _settings.CreateConnectionFactory();

        while (true)
        {
            try
            {
                // The connection only proves that the broker accepts connections; await using
                // closes it right before the loop exits.
                await using var connection = await factory.CreateConnectionAsync(token);
                break;
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // While not shutting down, any exception is retried without limit, logging the
                // innermost message. Once the token is cancelled, the exception, or the cancelled
                // delay, escapes to StartInBackgroundAsync.
                _logger.LogWarning(
                    "RabbitMQ is unavailable: {Address}. Next attempt in {Delay}. Reason: {Reason}",
                    _settings.Address, _retryDelay, ex.GetBaseException().Message);
                await Task.Delay(_retryDelay, token);
            }
        }
    }
}
