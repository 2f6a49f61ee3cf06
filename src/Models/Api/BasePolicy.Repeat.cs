/*
 * Record of a token limit, tokens per period and replenishment minutes.
 */
namespace telmeRex.ServicePlatform.Models.Api;

public record BasePolicy(int TokenLimit, int TokensPerPeriod, int ReplenishmentPeriodMinutes);
