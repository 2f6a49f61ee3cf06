/*
 * Options read from the "Vault" configuration section before Vault loads.
 */
namespace telmeRex.ServicePlatform.Vault;

public class VaultSettings
{
    public string? Team { get; set; }

    public bool UseLegacyServiceName { get; set; } = true;
}
