/*
 * A parameterless exception with a fixed message saying the assembly for registration could not be
 * determined.
 */
namespace telmeRex.ServicePlatform.Exceptions;

public class UnknownAssemblyException : Exception
{
    public UnknownAssemblyException() : base($"Failed to define assembly for Vault registration")
    {
    }
}
