/*
 * Lifecycle state of a worker: not started, busy, or idle and waiting for a new task.
 */
namespace telmeRex.ServicePlatform.Models.Enums;
public enum WorkerStatus
{
    NotStarted = 0,
    InProcess = 1,
    ReadyForNewTask = 2
}
