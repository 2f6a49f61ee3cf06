/*
 * Rate-limit values: token cap, tokens refilled per period, and the period length in minutes.
 */
namespace telmeRex.ServicePlatform.Models.Api;

public record BasePolicy(int TokenLimit, int TokensPerPeriod, int ReplenishmentPeriodMinutes);
