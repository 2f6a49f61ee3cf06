/*
 * Immutable snapshot that Build creates and EnumStateMachine reads; the null! defaults rely on
 * Build setting every reference property.
 */
using System.Collections.Frozen;

namespace telmeRex.ServicePlatform.StateMachines;

internal sealed class EnumStateMachineConfiguration<TEnum> where TEnum : struct, Enum
{
    public FrozenSet<TEnum> TerminalStatuses { get; init; } = null!;

    public FrozenDictionary<TEnum, int> Ranks { get; init; } = null!;

    public FrozenDictionary<TEnum, FrozenSet<TEnum>> AllowedTransitions { get; init; } = null!;

    public Func<TEnum, int> RankFallback { get; init; } = null!;

    public bool UseRankOnlyValidation { get; init; }
}
