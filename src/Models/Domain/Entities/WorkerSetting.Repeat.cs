using telmeRex.ServicePlatform.Models.Enums;

namespace telmeRex.ServicePlatform.Models.Domain.Entities
{
    /// <summary>
    /// Настройки воркеров(BackgroundService)
    /// </summary>
    public class WorkerSetting : BaseEntity
    {
        /// <summary>
        /// Наименование обработчика
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Активен
        /// </summary>
        public bool IsEnabled { get; set; }
        
        /// <summary>
        /// Статус обработчика.
        /// </summary>
        public WorkerStatus Status { get; set; }

        /// <summary>
        /// Интервал через который обработчик повторяет выполнение.
        /// </summary>
        public string CronPeriodInterval { get; set; }

        /// <summary>
        /// Последний запуск обработчика.
        /// </summary>
        public DateTime? LastStartTime { get; set; }
    }
}
