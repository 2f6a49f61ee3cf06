using System;
using Wolverine;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// A consumer registered through <see cref="RabbitMqBusConfigurator.AddConsumer{TConsumer}"/>,
/// with its options.
/// </summary>
internal sealed record ConsumerRegistration(Type ConsumerType, ConsumerOptions Options);
