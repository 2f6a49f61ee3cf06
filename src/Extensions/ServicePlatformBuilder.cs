/*
 * Holds the MVC and health-check builders together so that platform registration can be extended
 * further. Its constructor is internal, so callers receive an instance rather than creating one.
 */
using Microsoft.Extensions.DependencyInjection;

namespace telmeRex.ServicePlatform.Extensions;

public sealed class ServicePlatformBuilder
{
    internal ServicePlatformBuilder(IMvcBuilder mvc, IHealthChecksBuilder healthChecks)
    {
        Mvc = mvc;
        HealthChecks = healthChecks;
    }

    public IMvcBuilder Mvc { get; }

    public IHealthChecksBuilder HealthChecks { get; }
}
