/*
 * Holds build and pipeline labels, each "Unknown" until set, and the start time.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

public class StatusMetadata
{
    public string GitVersion { get; set; } = "Unknown";
    public string GitBranchName { get; set; } = "Unknown";
    public string GitCommitHash { get; set; } = "Unknown";
    public string PipelineId { get; set; } = "Unknown";
    /// <summary>
    /// Taken from the system UTC clock when the instance is created, so NDateTime overrides do not
    /// affect it.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
}
