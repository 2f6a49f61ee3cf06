/*
 * Shared string constants for the Vault code: environment variable names read at startup, the two
 * key-value mount points, and the field name that also ends service secret paths.
 */
namespace telmeRex.ServicePlatform.Vault
{
    public class Constants
    {
        // Env variables
        public const string ENV_ASPNETCORE_ENVIRONMENT = "ASPNETCORE_ENVIRONMENT";
        /// <summary>
        /// VaultClientFactory reads this variable as the AppRole secret ID.
        /// </summary>
        public const string ENV_VAULT_SERCRET_ID = "VAULT_SECRET_ID";
        public const string ENV_VAULT_ROLE_ID = "VAULT_ROLE_ID";
        public const string ENV_VAULT_ADDRESS = "VAULT_ADDRESS";

        // Vault mount points
        public const string SERVICES_MOUNT_POINT = "services";
        public const string INFRASTRUCTURE_MOUNT_POINT = "infrastructure";

        // Config field name constants
        public const string CONFIG_FIELD_NAME = "config";
    }
}
