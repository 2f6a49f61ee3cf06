namespace telmeRex.ServicePlatform.Models.Domain
{
    /// <summary>
    /// Root of all entities; the repositories filter and delete by Id alone.
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// Идентификатор объекта.
        /// </summary>
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Adds creation and update timestamps; UpdatedAtUtc stays null until the first update.
    /// </summary>
    public abstract class BaseAuditableEntity : BaseEntity
    {
        /// <summary>
        /// Системная дата создания записи.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }

        /// <summary>
        /// Системная дата обновления записи.
        /// </summary>
        public DateTime? UpdatedAtUtc { get; set; }
    }
}
