/*
 * Records a retry count, the last attempt time and its message.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

public record RetryContext(int Retries, DateTime? LastTry, string LastTryMessage);
