/*
 * Registers Vault-backed configuration on a configuration builder. The environment name comes from
 * ASPNETCORE_ENVIRONMENT. "Local" skips Vault entirely, and a blank name throws. Otherwise the
 * builder's current sources are built into a throwaway configuration to read the "Vault" section.
 * The service name is derived from an assembly. Two sources, infrastructure and then service, are
 * added, and both share one lazily created client.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Reflection;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Logging;
using telmeRex.ServicePlatform.Utils;

namespace telmeRex.ServicePlatform.Vault;

public static class ServiceCollectionExtensions
{
    private const string LocalEnvironmentName = "Local"; // Не подгружаем параметры из Vault для локальной разработки

    public static IConfigurationBuilder AddVaultConfiguration(
        this IConfigurationBuilder builder,
        Assembly? assembly = null)
    {
        return builder.AddVaultConfiguration(
            Environment.GetEnvironmentVariable(Constants.ENV_ASPNETCORE_ENVIRONMENT),
            assembly);
    }

    internal static IConfigurationBuilder AddVaultConfiguration(
        this IConfigurationBuilder builder,
        string? environmentName,
        Assembly? assembly)
    {
        // The comparison is ordinal and case-sensitive, so "local" or "LOCAL" does not match and
        // goes on to load from Vault.
        if (environmentName == LocalEnvironmentName)
        {
            // Logs through the static Serilog logger, wrapped as a Microsoft ILogger so the
            // VaultDisabled extension can be called on it.
            new Serilog.Extensions.Logging.SerilogLoggerFactory(Serilog.Log.Logger).CreateLogger(typeof(ServiceCollectionExtensions).FullName!).VaultDisabled();
            return builder;
        }
        if (string.IsNullOrWhiteSpace(environmentName))
        {
            throw new InvalidOperationException(
                $"Vault requires an environment name. Set the {Constants.ENV_ASPNETCORE_ENVIRONMENT} environment variable.");
        }

        // Only sources added before this call are seen here, so the "Vault" section must come from
        // one of them, such as a JSON file.
        var tempConfig = builder.BuildTemporaryConfiguration();
        var options = tempConfig.GetSection("Vault").Get<VaultSettings>()
                      ?? throw new InvalidOperationException("Vault configuration section not found");
        // Team is the first segment of the service secret path, so an empty value stops startup
        // here rather than at load time.
        if (string.IsNullOrEmpty(options.Team)) throw new InvalidOperationException("Vault team must be set.");

        // The client is not built yet; missing Vault environment variables only surface when a
        // provider first reads Lazy.Value during Load.
        var client = VaultClientFactory.CreateShared();

        var serviceName = ResolveServiceName(options, assembly);

        // The infrastructure source is added before the service source. A later configuration
        // source overrides an earlier one for the same key, so service values win over
        // infrastructure values.
        builder.Add(new VaultConfigurationSource(
            location: VaultPaths.Infrastructure(environmentName),
            client: client,
            layer: VaultConfigurationLayer.Infrastructure));

        return builder.Add(new VaultConfigurationSource(
            location: VaultPaths.Service(options.Team, serviceName, environmentName),
            client: client,
            layer: VaultConfigurationLayer.Service));
    }

    /// <summary>
    /// Falls back to the entry assembly when none is passed. A null assembly or an empty assembly
    /// name throws UnknownAssemblyException.
    /// </summary>
    private static string ResolveServiceName(VaultSettings options, Assembly? assembly)
    {
        var assemblyForName = assembly ?? Assembly.GetEntryAssembly();
        if (assemblyForName is null) throw new UnknownAssemblyException();

        var assemblyName = assemblyForName.GetName().Name;
        if (string.IsNullOrEmpty(assemblyName)) throw new UnknownAssemblyException();

        // UseLegacyServiceName defaults to true, so the background-services path check runs only
        // when the section sets it to false.
        var isBackgroundService = !options.UseLegacyServiceName && ApplicationServiceName.IsBackgroundServicesPath(assemblyForName);

        return ApplicationServiceName.FromDotQualifiedName(assemblyName, isBackgroundService).KebabCase;
    }

    /// <summary>
    /// JSON file sources are re-added by path and optional flag, without reload-on-change, since the
    /// configuration is read once; all other sources are reused as they are.
    /// </summary>
    private static IConfiguration BuildTemporaryConfiguration(this IConfigurationBuilder builder)
    {
        var newConfigBuilder = new ConfigurationBuilder();
        foreach (var source in builder.Sources)
        {
            // Skips Vault sources added earlier, so building the throwaway configuration never
            // reads from Vault itself.
            if (source is VaultConfigurationSource)
                continue;
            switch (source)
            {
                // A JSON source is re-added by its path and Optional flag, while every other
                // source instance is passed through unchanged.
                case Microsoft.Extensions.Configuration.Json.JsonConfigurationSource jsonSource:
                    newConfigBuilder.AddJsonFile(
                        jsonSource.Path!,
                        jsonSource.Optional,
                        reloadOnChange: false);
                    break;
                default:
                    newConfigBuilder.Add(source);
                    break;
            }
        }

        return newConfigBuilder.Build();
    }
}
