/*
 * Builds broker names from types: consumer types give queue names, message types give exchange
 * names and URNs, and the setup code calls these when it declares queues, exchanges and
 * serializers. Fault types are recognised in both their interface and wire shapes, and their names
 * nest the faulted message's name.
 */
using System;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Derives the consumer and exchange names from their types. A consumer name is the
/// consumer type name with a trailing <c>Consumer</c> removed. An exchange name is
/// <c>namespace:typeName</c>; a fault's exchange name wraps the faulted message's one.
/// </summary>
internal static class RabbitMqNaming
{
    /// <summary>
    /// Queue declared for every service, with the MassTransit publishing serializer.
    /// </summary>
    public const string DefaultQueueName = "telmerex-default";

    private const string ConsumerSuffix = "Consumer";

    // Same exchanges as MassTransit's "urn:message:MassTransit:Fault[[...]]" URN, which
    // TelmeRex services use for faults.
    private const string FaultExchangePrefix = "MassTransit:Fault--";
    private const string FaultExchangeSuffix = "--";

    public static string QueueName(Type consumerType)
    {
        var typeName = consumerType.Name;
        // A generic type's Name ends in a backtick and arity, so OrderConsumer`1 is first cut to
        // OrderConsumer and then gives Order.
        var genericArity = typeName.IndexOf('`');
        if (genericArity > 0)
        {
            typeName = typeName.Substring(0, genericArity);
        }

        // The length check keeps a type named exactly Consumer from becoming an empty name;
        // PaymentConsumer gives Payment.
        return typeName.Length > ConsumerSuffix.Length && typeName.EndsWith(ConsumerSuffix, StringComparison.Ordinal)
            ? typeName[..^ConsumerSuffix.Length]
            : typeName;
    }

    public static string MessageExchangeName(Type messageType)
    {
        if (TryGetFaultedType(messageType, out var faultedType))
        {
            // Recursion nests the name: a fault of X in namespace N gives
            // MassTransit:Fault--N:X--, and a fault of that fault wraps it again.
            return FaultExchangePrefix + MessageExchangeName(faultedType!) + FaultExchangeSuffix;
        }

        // Checked after the fault case, so IFault<T> and FaultMessage<T> are the only generic
        // types that get an exchange name.
        if (messageType.IsGenericType)
        {
            throw new InvalidOperationException(
                $"The generic message type {messageType.FullName} is not supported: " +
                "messages with different type arguments would go to the same exchange. " +
                "Use a separate message type for each case.");
        }

        return $"{messageType.Namespace}:{messageType.Name}";
    }

    public static string MessageUrn(Type messageType) =>
        $"urn:message:{messageType.Namespace}:{messageType.Name}";

    public static string FaultUrn(Type faultedType) =>
        $"urn:message:MassTransit:Fault[[{faultedType.Namespace}:{faultedType.Name}]]";

    /// <summary>
    /// Detects the fault shapes: <see cref="IFault{T}"/> and its wire shape
    /// <see cref="FaultMessage{T}"/>.
    /// </summary>
    public static bool TryGetFaultedType(Type type, out Type? faultedType)
    {
        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(IFault<>) || definition == typeof(FaultMessage<>))
            {
                faultedType = type.GetGenericArguments()[0];
                return true;
            }
        }

        faultedType = null;
        return false;
    }

    /// <summary>
    /// The queue a message is moved to when handling it fails.
    /// </summary>
    public static string ErrorQueueName(string queueName) => $"{queueName}_error";
}
