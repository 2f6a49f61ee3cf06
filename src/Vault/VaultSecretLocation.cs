namespace telmeRex.ServicePlatform.Vault;

/// <summary>
/// Represents the secret's location in Vault, can have different forms.
/// </summary>
/// <param name="MountPoint">Mount point for secrets</param>
/// <param name="Path">Path for secrets</param>
public readonly record struct VaultSecretLocation(string MountPoint, string Path)
{
    /// <summary>
    /// Used in error messages as mountPoint/path.
    /// </summary>
    public override string ToString() => $"{MountPoint}/{Path}";
}
