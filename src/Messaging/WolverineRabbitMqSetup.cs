/*
 * Reads broker and retry settings from configuration, collects consumers from the caller's
 * callback and adds their types to DI. Inside AddWolverine it sets up the RabbitMQ transport,
 * outbound exchange naming and serializers, a shared durable queue, per-consumer queues and
 * exchanges, and retry-then-error-queue handling. Afterwards the hosted service AddWolverine added
 * is swapped for a wrapper that gets the connection settings, the application lifetime and the
 * readiness flag also used by the health check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using telmeRex.ServicePlatform.Messaging.HealthChecks;
using telmeRex.ServicePlatform.Utils;
using Wolverine;
using Wolverine.ErrorHandling;
using Wolverine.RabbitMQ;
using Wolverine.RabbitMQ.Internal;
using Wolverine.Runtime;
using Wolverine.Transports;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Wolverine configuration: RabbitMQ transport, MassTransit wire interop, health checks
/// and the consumers registered through <see cref="IRabbitMqBusConfigurator.AddConsumer{TConsumer}"/>.
/// </summary>
internal static class WolverineRabbitMqSetup
{
    private const ushort DefaultRabbitMqPort = 5672;
    private const string DefaultVirtualHost = "/";

    public static void Configure(
        IServiceCollection services, IConfiguration configuration, Action<IRabbitMqBusConfigurator>? configureConsumers)
    {
        // Host is the only required setting; the other connection settings fall back to defaults
        // or stay null.
        var host = configuration["RabbitMQ:Host"] ??
                   throw new InvalidOperationException("RabbitMQ:Host config is missing");
        var port = configuration.GetValue("RabbitMQ:Port", DefaultRabbitMqPort);
        var virtualHost = configuration["RabbitMQ:VHost"] ?? DefaultVirtualHost;
        var username = configuration["RabbitMQ:Username"];
        var password = configuration["RabbitMQ:Password"];

        // A missing RetriesLimit reads as 0, so RetryDelays returns an empty array and failures go
        // straight to the error queue.
        var retriesLimit = configuration.GetValue<int>("RabbitMQ:RetriesLimit");
        // With these defaults of 5 s and 10 s, a limit of three waits 5, 15 and 25 seconds before
        // the retries.
        var initialInterval = configuration.GetValue("RabbitMQ:InitialInterval", TimeSpan.FromSeconds(5));
        var intervalIncrement = configuration.GetValue("RabbitMQ:IntervalIncrement", TimeSpan.FromSeconds(10));
        var connectionSettings = new RabbitMqConnectionSettings(host, port, virtualHost, username, password);

        // One list of consumers serves both the DI registration below and the wolverine options
        // callback.
        var bus = new RabbitMqBusConfigurator();
        configureConsumers?.Invoke(bus);

        foreach (var registration in bus.Consumers)
        {
            // TryAdd keeps any registration the service already made for the consumer type,
            // including its lifetime.
            services.TryAddScoped(registration.ConsumerType);
        }

        services.TryAddSingleton<WolverineReadiness>();
        services.AddHealthChecks()
            .AddCheck<RabbitMqHealthCheck>(RabbitMqHealthCheck.Name);

        // The services AddWolverine registers start at this index.
        var firstWolverineService = services.Count;
        services.AddWolverine(options =>
        {
            options.ServiceName = ApplicationServiceName.FromConfiguration(configuration).KebabCase;
            WolverineCodeGeneration.Configure(options);

            // Only handlers registered through AddConsumer are picked up.
            options.Discovery.DisableConventionalDiscovery(true);

            // Messages are not routed to local queues.
            options.Policies.DisableConventionalLocalRouting();

            // AutoProvision has wolverine create the queues and exchanges declared below on the
            // broker; wolverine's reply and dead-letter queues are switched off because each
            // consumer gets its own error queue.
            var rabbit = options.UseRabbitMq(factory =>
                {
                    factory.HostName = host;
                    factory.Port = port;
                    factory.VirtualHost = virtualHost;

                    // Unset credentials leave the RabbitMQ.Client factory's own defaults instead
                    // of overwriting them with null.
                    if (username is not null)
                    {
                        factory.UserName = username;
                    }

                    if (password is not null)
                    {
                        factory.Password = password;
                    }
                })
                .AutoProvision()
                .DisableSystemRequestReplyQueueDeclaration()
                .DisableDeadLetterQueueing();

            // Outgoing messages go to an exchange per message type, named the MassTransit way.
            rabbit.UseConventionalRouting(convention =>
            {
                // The convention covers sending only; listening queues are set up per consumer in
                // RegisterConsumer.
                convention.OnlyApplyToOutboundMessages();
                // Each message type is sent to its own exchange, such as N:X, or
                // MassTransit:Fault--N:X-- for a fault of X.
                convention.ExchangeNameForSending(RabbitMqNaming.MessageExchangeName);
                convention.ConfigureSending((exchange, context) =>
                {
                    // Faults are written in MassTransit's fault format.
                    exchange.DefaultSerializer(RabbitMqNaming.TryGetFaultedType(context.MessageType, out _)
                        ? new MassTransitFaultSerializer()
                        : MassTransitMessageSerializer.ForPublishing());
                });
            });

            // Shared queue, declared with the MassTransit publishing serializer.
            rabbit.DeclareQueue(RabbitMqNaming.DefaultQueueName, queue =>
            {
                queue.IsDurable = true;
                ((RabbitMqQueue)queue).DefaultSerializer = MassTransitMessageSerializer.ForPublishing();
            });

            foreach (var registration in bus.Consumers)
            {
                RegisterConsumer(options, rabbit, registration);
            }

            ConfigureFailureHandling(options, retriesLimit, initialInterval, intervalIncrement);
        });

        // Must run after AddWolverine returns, because it rewrites the descriptors that call
        // appended.
        DeferWolverineStart(services, firstWolverineService, connectionSettings);
    }

    /// <summary>
    /// Replaces the hosted service AddWolverine registers with a
    /// <see cref="DeferredWolverineStart"/> that wraps it.
    /// </summary>
    private static void DeferWolverineStart(
        IServiceCollection services, int firstWolverineService, RabbitMqConnectionSettings settings)
    {
        var wolverineServices = 0;
        for (var i = firstWolverineService; i < services.Count; i++)
        {
            var descriptor = services[i];
            // Only the first unkeyed IHostedService descriptor in wolverine's range, its runtime,
            // is replaced (the loop stops there); keyed ones, later ones (Wolverine 6 adds a
            // heartbeat service) and other service types stay as they are.
            if (descriptor.ServiceType != typeof(IHostedService) || descriptor.IsKeyedService)
            {
                continue;
            }

            // Replacing at the same index keeps the hosted services' start order, and the factory
            // builds the wrapped service later from the descriptor captured for this iteration.
            services[i] = ServiceDescriptor.Singleton<IHostedService>(provider => new DeferredWolverineStart(
                CreateHostedService(provider, descriptor),
                settings,
                provider.GetRequiredService<IHostApplicationLifetime>(),
                provider.GetRequiredService<ILogger<DeferredWolverineStart>>(),
                provider.GetRequiredService<WolverineReadiness>()));
            wolverineServices++;
            break;
        }

        // No match means AddWolverine's registrations are laid out differently from what this
        // wrapping relies on, so configuration fails here.
        if (wolverineServices != 1)
        {
            throw new InvalidOperationException(
                $"Expected AddWolverine to register one hosted service, found {wolverineServices}. " +
                "The Wolverine version is not supported by the platform.");
        }
    }

    /// <summary>
    /// Builds the wrapped service from the descriptor's factory, else its instance, else by
    /// constructing its implementation type with dependencies resolved from the provider.
    /// </summary>
    private static IHostedService CreateHostedService(IServiceProvider provider, ServiceDescriptor? descriptor) =>
        descriptor?.ImplementationFactory is { } factory
            ? (IHostedService)factory(provider)
            : descriptor?.ImplementationInstance as IHostedService
              ?? (IHostedService)ActivatorUtilities.CreateInstance(provider, descriptor!.ImplementationType!);

    /// <summary>
    /// Validates the consumer, declares its broker topology, adds its handler type and configures
    /// the listener on its queue. For example, OrderConsumer handling N.OrderPlaced gets queue
    /// Order, exchange Order bound to it, queue and exchange Order_error, and exchange
    /// N:OrderPlaced bound to queue Order.
    /// </summary>
    private static void RegisterConsumer(
        WolverineOptions options, RabbitMqTransportExpression rabbit, ConsumerRegistration registration)
    {
        var consumerType = registration.ConsumerType;
        var queueName = RabbitMqNaming.QueueName(consumerType);
        var errorQueueName = RabbitMqNaming.ErrorQueueName(queueName);

        // Message types come from the IConsumer<> interfaces the type implements, one entry per
        // closed interface.
        var messageTypes = consumerType.GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>))
            .Select(i => i.GetGenericArguments()[0])
            .ToList();

        if (!consumerType.IsVisible)
        {
            throw new InvalidOperationException($"Consumer {consumerType.FullName} must be public.");
        }

        if (messageTypes.Count == 0)
        {
            throw new InvalidOperationException(
                $"{consumerType.FullName} must implement {typeof(IConsumer<>).Name} to be registered with AddConsumer.");
        }

        // The consumer's queue has a single sticky handler.
        if (messageTypes.Count > 1)
        {
            throw new InvalidOperationException(
                $"{consumerType.FullName} implements {typeof(IConsumer<>).Name} for {messageTypes.Count} message types. " +
                "A consumer can handle one message type; split it into one consumer per message type.");
        }

        // A fanout exchange named after the queue feeds it, so anything published to that exchange
        // reaches this consumer.
        rabbit.DeclareExchange(queueName, exchange =>
        {
            exchange.ExchangeType = ExchangeType.Fanout;
            exchange.IsDurable = true;
            exchange.BindQueue(queueName);
        });

        // Queue where messages that could not be handled end up, after wolverine's retries.
        rabbit.DeclareQueue(errorQueueName, queue => queue.IsDurable = true);
        rabbit.DeclareExchange(errorQueueName, exchange =>
        {
            exchange.ExchangeType = ExchangeType.Fanout;
            exchange.IsDurable = true;
            exchange.BindQueue(errorQueueName);
        });

        // The loop runs exactly once, since zero or several message types were rejected above, so
        // handlerType is set by the time the listener uses it.
        var wireMessageTypes = new List<Type>();
        Type? handlerType = null;
        foreach (var messageType in messageTypes)
        {
            // Wire shape of a (possibly faulted) message, see MassTransitMessageSerializer.
            Type wireType;
            // A generic message type is accepted only as IFault<T> or FaultMessage<T>, and both
            // map to FaultMessage<T> on the wire.
            if (messageType.IsGenericType)
            {
                if (!RabbitMqNaming.TryGetFaultedType(messageType, out var faultPayload))
                {
                    throw new InvalidOperationException(
                        $"{consumerType.FullName} handles the generic message type {messageType.FullName}, " +
                        "which is not supported: messages with different type arguments would go to the same " +
                        "exchange. Use a separate message type for each case.");
                }

                wireType = typeof(FaultMessage<>).MakeGenericType(faultPayload!);
            }
            else
            {
                wireType = messageType;
            }

            wireMessageTypes.Add(wireType);

            // Checked on the wire type, so for a fault the constructed FaultMessage<T> also needs
            // its payload type T to be public.
            if (!wireType.IsVisible)
            {
                throw new InvalidOperationException($"Message type {wireType.FullName} of {consumerType.FullName} must be public.");
            }

            // Generated handler code must reference the consumer and the message shapes.
            ReferenceAssembliesOf(options, wireType);
            ReferenceAssembliesOf(options, consumerType);

            // Closed over both the declared message type and the wire type, so a consumer of
            // IFault<T> receives FaultMessage<T> instances.
            handlerType = typeof(ConsumerHandler<,,>).MakeGenericType(consumerType, messageType, wireType);
            options.Discovery.IncludeType(handlerType);

            // The message type's exchange feeds this consumer's queue.
            rabbit.DeclareExchange(RabbitMqNaming.MessageExchangeName(wireType), exchange =>
            {
                exchange.ExchangeType = ExchangeType.Fanout;
                exchange.IsDurable = true;
                // A fanout exchange copies each message to every bound queue, so every consumer
                // whose queue is bound here gets its own copy.
                exchange.BindQueue(queueName);
            });
        }

        // Failed messages are moved to the consumer's error queue.
        var listener = options.ListenToRabbitQueue(
            queueName,
            queue => queue.IsDurable = true)
            .DeadLetterQueueing(new DeadLetterQueue(errorQueueName, DeadLetterQueueMode.InteropFriendly));

        listener.DefaultSerializer(MassTransitMessageSerializer.ForConsuming(wireMessageTypes[0]));

        // Incoming messages without a type of their own are read as the consumer's message.
        listener.DefaultIncomingMessage(wireMessageTypes[0]);

        listener.AddStickyHandler(handlerType!);
        listener.ProcessInline();
        // Without a PrefetchCount the broker hands each listener one unacknowledged message at a
        // time.
        listener.ListenerCount(ParallelListeners(registration.Options));
        listener.PreFetchCount(registration.Options.PrefetchCount ?? 1);

        // Caller hooks run last, so they can override any listener or wolverine setting made
        // above.
        registration.Options.ConfigureListener?.Invoke(listener);
        registration.Options.ConfigureWolverine?.Invoke(options);
    }

    /// <remarks>Internal for tests.</remarks>
    internal static int ParallelListeners(ConsumerOptions options) =>
        Math.Max(options.ConcurrentMessageLimit ?? Math.Max(Environment.ProcessorCount, 5), 1);

    /// <summary>
    /// Recursing into generic arguments means FaultMessage&lt;Payload&gt; references both
    /// FaultMessage's assembly and Payload's.
    /// </summary>
    private static void ReferenceAssembliesOf(WolverineOptions options, Type type)
    {
        options.CodeGeneration.ReferenceAssembly(type.Assembly);

        foreach (var argument in type.GetGenericArguments())
        {
            ReferenceAssembliesOf(options, argument);
        }
    }

    /// <summary>
    /// Delays between the service's attempts to handle a failing message, in its order.
    /// </summary>
    /// <remarks>Internal for tests.</remarks>
    internal static TimeSpan[] RetryDelays(int retriesLimit, TimeSpan initialInterval, TimeSpan intervalIncrement) =>
        Enumerable.Range(0, Math.Max(retriesLimit, 0))
            .Select(attempt => initialInterval + intervalIncrement * attempt)
            .ToArray();

    private static void ConfigureFailureHandling(
        WolverineOptions options, int retriesLimit, TimeSpan initialInterval, TimeSpan intervalIncrement)
    {
        // Retry n, counting from 0, waits initialInterval + n × intervalIncrement, and a negative
        // limit counts as zero retries.
        var retryDelays = RetryDelays(retriesLimit, initialInterval, intervalIncrement);

        // With no retry delays wolverine still moves the failing message to the error
        // queue, without reprocessing it.
        var failures = options.OnAnyException();
        // Then attaches the final action after the last cooldown retry; with no delays it is
        // attached to the exception rule directly.
        var recovery = retryDelays.Length > 0 ? failures.RetryWithCooldown(retryDelays).Then : failures;

        // The failed message goes to the error queue and a fault is published.
        recovery.MoveToErrorQueue().And(FaultPublisher.PublishFaultAsync);
    }
}
