/*
 * Provides the current local and UTC time with overrides for tests, kept in two static fields
 * shared by every thread in the process. Now and UtcNow each prefer their own override, then
 * convert the other one, then read the system clock, and Today and Yesterday derive from Now, so
 * they follow any override. Each Set method stores an override and returns a fresh instance whose
 * Dispose clears both fields, meant for a using block around the test code. Tests running in
 * parallel see each other's overrides.
 */
namespace telmeRex.ServicePlatform.Models.Shared
{
    /// <summary>
    /// Получение текущей дата и времени, с возможностью управления (для тестирования)
    /// </summary>
    public class NDateTime : IDisposable
    {
        private static DateTime? _nowForTest;

        private static DateTime? _nowUtcForTest;

        /// <summary>
        /// Текущая дата и время по локальному времени
        /// </summary>
        public static DateTime Now
        {
            get 
            {
                // When only a UTC override exists, the local value is that instant converted to
                // the machine's time zone.
                return _nowForTest ?? _nowUtcForTest?.ToLocalTime() ?? DateTime.Now;
            }
        }

        /// <summary>
        /// Текущая дата и время по Universal Coordinated Time (UTC),
        /// может возвращать Now, в свою очередь переменные _nowForTest и _nowUtcForTest указываются для тестирования.
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // When both overrides are set, each property returns its own field and they need
                // not describe the same instant.
                return _nowUtcForTest ?? _nowForTest?.ToUniversalTime() ?? DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Сегодняшняя дата с 00:00:00
        /// </summary>
        public static DateTime Today
        {
            get
            {
                return NDateTime.Now.Date;
            }
        }

        /// <summary>
        /// Вчерашяя дата с 00:00:00
        /// </summary>
        public static DateTime Yesterday
        {
            get
            {
                return NDateTime.Now.Date.AddDays(-1);
            }
        }
        
        /// <summary>
        /// Установливает Now дату и время локального пояса (тестирование)
        /// </summary>
        public static IDisposable SetNow(DateTime dateTime)
        {
            // SpecifyKind relabels without converting, so 10:00 passed in any Kind is kept as
            // 10:00 local.
            _nowForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);

            // The instance holds no state; disposing it clears every override, including ones set
            // by other calls.
            return new NDateTime();
        }

        /// <summary>
        /// Устанавливает Now с датой указанной в параметрах и временем на полночь (тестирование)
        /// </summary>
        public static IDisposable SetNow(int year, int month, int day)
        {
            _nowForTest = DateTime.SpecifyKind(new DateTime(year, month, day), DateTimeKind.Local);

            return new NDateTime();
        }

        /// <summary>
        /// Устанавливает Now с датой и временем указанным в параметрах (тестирование)
        /// </summary>
        public static IDisposable SetNow(int year, int month, int day, int hour, int minute, int second)
        {
            _nowForTest = DateTime.SpecifyKind(new DateTime(year, month, day, hour, minute, second), DateTimeKind.Local);

            return new NDateTime();
        }

        /// <summary>
        /// Устанавливает UtcNow с датой и временем указанным в параметрах (тестирование)
        /// </summary>
        public static IDisposable SetUtcNow(DateTime dateTime)
        {
            return SetDateTime(DateTimeKind.Utc, dateTime);
        }

        /// <summary>
        /// Устанавливает UtcNow с датой указанной в параметрах и временем на полночь (тестирование)
        /// </summary>
        public static IDisposable SetUtcNow(int year, int month, int day)
        {
            return SetDateTime(DateTimeKind.Utc, year, month, day);
        }

        /// <summary>
        /// Устанавливает UtcNow с датой и временем указанным в параметрах (тестирование)
        /// </summary>
        public static IDisposable SetUtcNow(int year, int month, int day, int hour, int minute, int second)
        {
            return SetDateTime(DateTimeKind.Utc, year, month, day, hour, minute, second);
        }

        private static IDisposable SetDateTime(DateTimeKind kind, int year, int month = 1, int day = 1, int hour = 0, int minute = 0, int second = 0)
        {
            return SetDateTime(kind, new DateTime(year, month, day, hour, minute, second));
        }

        private static IDisposable SetDateTime(DateTimeKind kind, DateTime dateTime)
        {
            switch (kind)
            {
                case DateTimeKind.Utc:
                    // The wall-clock value is kept and only marked as UTC.
                    _nowUtcForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                    break;
                case DateTimeKind.Local:
                    _nowForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                    break;
            }

            return new NDateTime();
        }
		
		/// <summary>
        ///    Возвращает минимальное значение DateTime допустимое в типе данных dateime.
        /// </summary>
        public static DateTime MinSqlValue
        {
            get
            {
                // The value is noon rather than midnight on the first day of the SQL Server
                // datetime range.
                return new DateTime(1753, 1, 1, 12, 0, 0);
            }
        }

        /// <summary>
        /// Восстанавливает Now в начальное состояние
        /// </summary>
        public void Dispose()
        {
            // Clears both overrides together, so after disposal Now and UtcNow read the system
            // clock again.
            _nowForTest = null;
            _nowUtcForTest = null;
        }
    }
}
