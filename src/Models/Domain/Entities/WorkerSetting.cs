/*
 * Stored settings for one named worker: an on/off switch, its current status, a schedule string
 * and the time it last started.
 */
using telmeRex.ServicePlatform.Models.Enums;

namespace telmeRex.ServicePlatform.Models.Domain.Entities;

public class WorkerSetting : BaseEntity
{
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
    public WorkerStatus Status { get; set; }
    public string CronPeriodInterval { get; set; }
    public DateTime? LastStartTime { get; set; }
}
