/*
 * Provides clock values that tests can pin. Static overrides for local or UTC "now" replace the
 * system clock. Each setter returns an instance whose Dispose clears both overrides, so wrapping a
 * setter in using restores real time on exit. Because the overrides are static, every thread and
 * test in the process sees them at once.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

/// <summary>
/// Wrap for Date for tests and pre/post production purpose
/// </summary>
public class NDateTime : IDisposable
{
    private static DateTime? _nowForTest = null;
    private static DateTime? _nowUtcForTest = null;

    /// <summary>
    /// A local override wins. Otherwise a UTC override is converted to local time, and the system
    /// clock is read only when neither is set; UtcNow mirrors this order.
    /// </summary>
    public static DateTime Now => _nowForTest ?? _nowUtcForTest?.ToLocalTime() ?? DateTime.Now;
    public static DateTime UtcNow => _nowUtcForTest ?? _nowForTest?.ToUniversalTime() ?? DateTime.UtcNow;
    public static DateTime Today => Now.Date;
    public static DateTime Yesterday => Today.AddDays(-1);

    public static IDisposable SetNow(DateTime dateTime)
    {
        // SpecifyKind relabels the kind as Local without shifting the value, so a Utc input keeps
        // its clock digits.
        _nowForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
        return new NDateTime();
    }

    public static IDisposable SetNow(int year, int month, int day)
    {
        _nowForTest = DateTime.SpecifyKind(new DateTime(year, month, day), DateTimeKind.Local);
        return new NDateTime();
    }

    public static IDisposable SetNow(int year, int month, int day, int hour, int minute, int second)
    {
        _nowForTest = DateTime.SpecifyKind(new DateTime(year, month, day, hour, minute, second), DateTimeKind.Local);
        return new NDateTime();
    }

    public static IDisposable SetUtcNow(DateTime dateTime)
    {
        return SetDateTime(DateTimeKind.Utc, dateTime);
    }

    public static IDisposable SetUtcNow(int year, int month, int day)
    {
        return SetDateTime(DateTimeKind.Utc, year, month, day);
    }

    public static IDisposable SetUtcNow(int year, int month, int day, int hour, int minute, int second)
    {
        return SetDateTime(DateTimeKind.Utc, year, month, day, hour, minute, second);
    }

    private static IDisposable SetDateTime(DateTimeKind kind,
        int year, int month = 1, int day = 1,
        int hour = 0, int minute = 0, int second = 0)
    {
        return SetDateTime(kind, new DateTime(year, month, day, hour, minute, second));
    }

    private static IDisposable SetDateTime(DateTimeKind kind, DateTime dateTime)
    {
        switch (kind)
        {
            case DateTimeKind.Local:
                _nowForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                break;
            case DateTimeKind.Utc:
                _nowUtcForTest = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                break;
        }

        return new NDateTime();
    }

    /// <summary>
    /// A new value of Unspecified kind is created on each read.
    /// </summary>
    public static DateTime MinSqlValue => new DateTime(1753, 1, 1, 12, 0, 0);

    /// <summary>
    /// Clears both overrides, whichever one the matching setter assigned.
    /// </summary>
    public void Dispose()
    {
        _nowForTest = null;
        _nowUtcForTest = null;
    }
}
