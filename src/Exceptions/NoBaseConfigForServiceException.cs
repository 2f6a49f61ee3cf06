/*
 * An exception for a missing base config; its message names the affected service.
 */
namespace telmeRex.ServicePlatform.Exceptions;

public class NoBaseConfigForServiceException : Exception
{
    public NoBaseConfigForServiceException(string serviceName) : base($"No config for {serviceName}")
    {
    }
}
