/*
 * Lowest- and highest-ranked known statuses; the default value has both null, which means empty.
 */
namespace telmeRex.ServicePlatform.StateMachines;

public readonly struct EnumStateMachineKnownBounds<TEnum> where TEnum : struct, Enum
{
    public TEnum? Min { get; init; }

    public TEnum? Max { get; init; }

    public bool IsEmpty => Min is null && Max is null;
}
