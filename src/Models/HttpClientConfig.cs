/*
 * Plain configuration and payload shapes: an HTTP client timeout and base address, an error map
 * from key to messages, and service-to-service auth endpoints with credentials.
 */
namespace telmeRex.ServicePlatform.Models;

public class HttpClientConfig
{
    public TimeSpan Timeout { get; set; }
    public string BaseAddress { get; set; }
}

public class ErrorDetails
{
    public Dictionary<string, string[]> Errors { get; set; }   
}

public class S2SAuthConfig
{
    public string ApiCoreUrl { get; set; }
    public string AuthPath { get; set; }
    public string RefreshPath { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
