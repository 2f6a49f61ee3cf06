/*
 * Holds the S3 bucket, region, endpoint and key settings, each empty by default; S3Service reads
 * only Bucket.
 */
namespace telmeRex.ServicePlatform.S3.Models;

public class S3Settings
{
    public string Bucket { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
    public string ServiceUrl { get; init; } = string.Empty;
    public string AccessKey { get; init; } = string.Empty;
    public string SecretKey { get; init; } = string.Empty;
}
