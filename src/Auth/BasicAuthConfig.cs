/*
 * Holds the core API address, auth path and optional service-to-service auth settings.
 */
using telmeRex.ServicePlatform.Models;

namespace telmeRex.ServicePlatform.Auth;

public class BasicAuthConfig
{
    public string? ApiCoreUrl { get; set; }
    public string? AuthPath { get; set; }
    public S2SAuthConfig? S2SAuth { get; set; }
}
