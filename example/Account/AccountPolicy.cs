using telmeRex.ServicePlatform.Models.Api;

namespace Example.Account;

// Ten requests a minute per client and path on the account endpoints.
public record AccountPolicy() : BasePolicy(TokenLimit: 10, TokensPerPeriod: 10, ReplenishmentPeriodMinutes: 1);
