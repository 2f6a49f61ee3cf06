/*
 * Build and start metadata whose text fields default to "Unknown", with the start time taken in
 * UTC at construction.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

public class StatusMetadata
{
    public string GitVersion { get; set; } = "Unknown";
    public string GitBranchName { get; set; } = "Unknown";
    public string GitCommitHash { get; set; } = "Unknown";
    public string PipelineId { get; set; } = "Unknown";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
}
