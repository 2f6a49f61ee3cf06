/*
 * An exception for a missing service-specific config; its message names the service.
 */
namespace telmeRex.ServicePlatform.Exceptions;

public class NoSpecificServiceConfigException : Exception
{
    public NoSpecificServiceConfigException(string serviceName) : base($"No service specific config for {serviceName}")
    {
    }
}
