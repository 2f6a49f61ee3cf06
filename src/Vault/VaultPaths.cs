/*
 * Maps the environment, team and service name to Vault key-value locations. The environment is
 * lowercased with the invariant culture, so "Staging" and "STAGING" give the same path.
 */
namespace telmeRex.ServicePlatform.Vault;

internal static class VaultPaths
{
    /// <summary>
    /// Example: environment "Production" gives mount infrastructure with path production.
    /// </summary>
    public static VaultSecretLocation Infrastructure(string environment)
        => new(
            MountPoint: Constants.INFRASTRUCTURE_MOUNT_POINT,
            Path: Normalize(environment));

    /// <summary>
    /// Example: team "core", service "order-api", environment "Staging" gives
    /// services/core/telmerex-order-api/staging/config.
    /// </summary>
    public static VaultSecretLocation Service(string team, string serviceName, string environment) =>
        new(
            MountPoint: Constants.SERVICES_MOUNT_POINT,
            Path: $"{team}/telmerex-{serviceName}/{Normalize(environment)}/{Constants.CONFIG_FIELD_NAME}");

    private static string Normalize(string environment)
        => environment.ToLowerInvariant();
}
