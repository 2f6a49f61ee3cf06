/*
 * Gathers consumer registrations in call order, each with freshly configured options, for the
 * setup code to read back through Consumers.
 */
using System;
using System.Collections.Generic;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Collects the consumers registered through
/// <see cref="IRabbitMqBusConfigurator.AddConsumer{TConsumer}"/>.
/// </summary>
internal sealed class RabbitMqBusConfigurator : IRabbitMqBusConfigurator
{
    private readonly List<ConsumerRegistration> _consumers = [];

    public IReadOnlyList<ConsumerRegistration> Consumers => _consumers;

    public IRabbitMqBusConfigurator AddConsumer<TConsumer>(Action<ConsumerOptions>? configure = null)
        where TConsumer : class
    {
        var options = new ConsumerOptions();
        // A null callback leaves the defaults, and registering one consumer type twice keeps two
        // entries.
        configure?.Invoke(options);

        _consumers.Add(new ConsumerRegistration(typeof(TConsumer), options));
        return this;
    }
}
