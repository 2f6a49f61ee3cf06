using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VaultSharp;

namespace telmeRex.ServicePlatform.Vault;

/// <summary>
/// Vault configuration provider implementation
/// </summary>
public class VaultConfigurationProvider(
    VaultSecretLocation location,
    Lazy<IVaultClient> client,
    VaultConfigurationLayer layer)
    : ConfigurationProvider
{
    /// <summary>
    /// Blocks on the async read because Load is synchronous.
    /// </summary>
    public override void Load()
    {
        // We can not make this method async, so this is a temporary solution to work it around.
        Data = LoadSecrets(client.Value).GetAwaiter().GetResult();
    }

    private async Task<Dictionary<string, string>> LoadSecrets(IVaultClient client)
    {
        try
        {
            // Reads from the KV version 2 engine at the location's mount point and path.
            var secret = await client.V1.Secrets.KeyValue.V2.ReadSecretAsync(location.Path, mountPoint: location.MountPoint);

            // The infrastructure secret maps each of its fields to a key; the service secret holds
            // all its settings as JSON in the "config" field.
            return layer == VaultConfigurationLayer.Infrastructure
                ? VaultSecretParser.ReadSecretFields(secret.Data.Data)
                : VaultSecretParser.ReadConfigField(secret.Data.Data);
        }
        catch (Exception e)
        {
            // The location is added to the message so a failure shows which secret could not be
            // read.
            throw new Exception($"Failed to load Vault secrets [{location}]: {e.Message}", e);
        }
    }
}
