/*
 * A source-generated logging extension that records at Information level, with event id 100, that
 * Vault is disabled.
 */
using Microsoft.Extensions.Logging;

namespace telmeRex.ServicePlatform.Logging;

public static partial class VaultMessages
{
    [LoggerMessage(EventId = 100,
        Level = LogLevel.Information,
        Message = "Vault disabled")]
    public static partial void VaultDisabled(this ILogger logger);
}
