namespace telmeRex.ServicePlatform.Models.Domain;

/// <summary>
/// Базовый класс заполняющий поля аудита
/// </summary>
public abstract class BaseAuditableEntity : BaseEntity
{
    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Дата обновления
    /// </summary>
    public DateTime? UpdatedAtUtc { get; set; }
}
