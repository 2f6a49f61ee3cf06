/*
 * Immutable retry state: attempts so far, last attempt time and message.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

public record RetryContext(int Retries, DateTime? LastTry, string? LastTryMessage);
