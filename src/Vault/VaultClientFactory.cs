/*
 * Builds the Vault client shared by the configuration sources. It uses AppRole authentication,
 * with the role ID, secret ID and server address read from environment variables.
 */
using System;
using System.Threading;
using VaultSharp;
using VaultSharp.V1.AuthMethods.AppRole;

namespace telmeRex.ServicePlatform.Vault;

internal static class VaultClientFactory
{
    /// <summary>
    /// ExecutionAndPublication runs Create once even if several providers read Value at the same
    /// time. An exception from Create is cached and rethrown on later reads.
    /// </summary>
    public static Lazy<IVaultClient> CreateShared()
        => new(Create, LazyThreadSafetyMode.ExecutionAndPublication);

    private static IVaultClient Create()
    {
        var roleID = GetSecret(Constants.ENV_VAULT_ROLE_ID);
        var secretID = GetSecret(Constants.ENV_VAULT_SERCRET_ID);
        var hvaultUrl = GetSecret(Constants.ENV_VAULT_ADDRESS);
        var authMethod = new AppRoleAuthMethodInfo(roleID, secretID);
        var vaultClientSettings = new VaultClientSettings(hvaultUrl, authMethod);
        return new VaultClient(vaultClientSettings);
    }

    /// <summary>
    /// Only an unset variable throws; a variable that is set but empty is returned as an empty
    /// string.
    /// </summary>
    private static string GetSecret(string envVariable)
        => Environment.GetEnvironmentVariable(envVariable)
           ?? throw new ArgumentException(
                $"Secret not found. " +
                $"Set {envVariable} environment variable or in configuration");
}
