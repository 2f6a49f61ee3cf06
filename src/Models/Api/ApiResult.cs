/*
 * Generic response envelope: a string code with its text explanation, and a payload of any type T
 * in Details.
 */
namespace telmeRex.ServicePlatform.Models.Api;

public class ApiResult<T>
{
    /// <summary>
    /// Типизированный код ответа
    /// </summary>
    public string Code { get; set; }
    
    /// <summary>
    /// Расшифровка кода ответа
    /// </summary>
    public string Message { get; set; }
    
    /// <summary>
    /// Ответ
    /// </summary>
    public T Details { get; set; }
}
