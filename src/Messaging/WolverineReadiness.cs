/*
 * Set once by DeferredWolverineStart when Wolverine has started. The health check reads it, and
 * MessageBus waits on it before publishing or sending.
 */
namespace telmeRex.ServicePlatform.Messaging;

public sealed class WolverineReadiness
{
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsStarted => _started.Task.IsCompleted;

    public void MarkStarted() => _started.TrySetResult();

    public Task WaitUntilStartedAsync(CancellationToken cancellationToken = default) =>
        _started.Task.WaitAsync(cancellationToken);
}
