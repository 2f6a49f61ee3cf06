/*
 * A domain exception for a missing item looked up by id; the message embeds the given Guid.
 */
namespace telmeRex.ServicePlatform.Exceptions;

internal class EntityNotFoundException : DomainException
{
    public EntityNotFoundException(Guid id) : base($"Template with id '{id}' was not found")
    {
    }
}
