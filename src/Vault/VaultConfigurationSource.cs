/*
 * Carries a Vault location, the shared lazy client and the layer, and passes them to a new
 * VaultConfigurationProvider each time the builder builds.
 */
using Microsoft.Extensions.Configuration;
using System;
using VaultSharp;

namespace telmeRex.ServicePlatform.Vault;

/// <summary>
/// A source for Hashicorp Vault configuration provider
/// </summary>
public class VaultConfigurationSource(
    VaultSecretLocation location,
    Lazy<IVaultClient> client,
    VaultConfigurationLayer layer)
    : IConfigurationSource
{
    public VaultSecretLocation Location { get; } = location;
    public VaultConfigurationLayer Layer { get; } = layer;
    internal Lazy<IVaultClient> Client { get; } = client;

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Every provider made here receives the same Lazy instance, so repeated builds reuse one
        // client rather than authenticating again.
        return new VaultConfigurationProvider(Location, Client, Layer);
    }
}
