/*
 * Separates infrastructure-level Vault configuration from service-level configuration, numbered 0
 * and 1.
 */
namespace telmeRex.ServicePlatform.Vault;

public enum VaultConfigurationLayer
{
    Infrastructure = 0,

    Service = 1
}
