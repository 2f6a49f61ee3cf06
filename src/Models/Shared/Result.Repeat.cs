namespace telmeRex.ServicePlatform.Models.Shared;

/// <summary>
/// Обертка для передачи в пайплайн как значения, так и кода который был при вычислениях. Кор часть системы.
/// Сами коды сделанны на основании HTTP кодов с включением дополнительной части - строковой подкатегории, регэкспом
///
///  Подразумевается в компании использование:
///     400 - какая-то проблема с запросом
///     402 - оплата, скидка, ошибка системы платежей
///     404 - не найден в системе
///     409 - конфликт, например пытаются вставить в систему, сущность уже есть
///     410 - ушло
///     418 - ответы из категории "я чай" и прочие наши заскоки
///     500 - internal server, ошибка со стороны сервиса
///     503 - какие-то проблемы с подключением к сторонним системам или ресурсам
///
///
///  Остальные примечания указаны в спецификации доступа которая открывается после запуска приложения.
/// </summary>
public class Result
{
    /// <summary>
    /// Carries a value and a status code through the pipeline; the status is null unless given, and
    /// the extended code is a string subcategory.
    /// </summary>
    public Result(object? details = null, string? message = null, string? extendedCode = null, int? statusCode = default)
    {
        ResultObject = details;
        Message = message;
        ExtendedCode = extendedCode;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Internal, so only this assembly, for example ApiResult, can read these values.
    /// </summary>
    internal int? StatusCode { get; }
    internal string? ExtendedCode { get; }
    internal string? Message { get; }
    internal object? ResultObject { get; }
}
