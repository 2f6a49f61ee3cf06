namespace telmeRex.ServicePlatform.Models.Domain;

/// <summary>
/// Базовый класс для сущностей БД
/// </summary>
public abstract class BaseEntity
{
    /// <summary>
    /// Идентификатор объекта, который можно задать явно.
    /// </summary>
    public Guid Id { get; set; }
}
