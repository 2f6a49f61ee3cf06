/*
 * Collects terminal statuses, explicit ranks, allowed transitions, a rank fallback and the
 * validation mode through chained calls. Build then freezes copies of them into an
 * EnumStateMachineConfiguration and wraps that in an EnumStateMachine. Before building, it checks
 * that every value of the enum ends up with a distinct rank.
 */
using System.Collections.Frozen;

namespace telmeRex.ServicePlatform.StateMachines;

public sealed class EnumStateMachineBuilder<TEnum> where TEnum : struct, Enum
{
    private readonly HashSet<TEnum> _terminalStatuses = new();
    private readonly Dictionary<TEnum, int> _ranks = new();
    private readonly Dictionary<TEnum, HashSet<TEnum>> _allowedTransitions = new();
    /// <summary>
    /// The default rank is the enum's underlying numeric value, so an enum with no configured ranks
    /// is ordered by its declared values.
    /// </summary>
    private Func<TEnum, int> _rankFallback = status => Convert.ToInt32(status);
    private bool _useRankOnlyValidation;

    public EnumStateMachineBuilder<TEnum> WithTerminal(TEnum status)
    {
        _terminalStatuses.Add(status);
        return this;
    }

    public EnumStateMachineBuilder<TEnum> WithTerminals(params TEnum[] statuses)
    {
        foreach (var status in statuses)
        {
            _terminalStatuses.Add(status);
        }

        return this;
    }

    public EnumStateMachineBuilder<TEnum> WithRank(TEnum status, int rank)
    {
        // Calling again for the same status overwrites the earlier rank.
        _ranks[status] = rank;
        return this;
    }

    public EnumStateMachineBuilder<TEnum> WithTransition(TEnum from, TEnum to)
    {
        // Targets are kept in one set per source status, so adding the same transition twice has
        // no effect.
        if (!_allowedTransitions.TryGetValue(from, out var targets))
        {
            targets = new HashSet<TEnum>();
            _allowedTransitions[from] = targets;
        }

        targets.Add(to);
        return this;
    }

    public EnumStateMachineBuilder<TEnum> WithTransitions(TEnum from, params TEnum[] to)
    {
        foreach (var target in to)
        {
            WithTransition(from, target);
        }

        return this;
    }

    public EnumStateMachineBuilder<TEnum> WithRankFallback(Func<TEnum, int> rankFallback)
    {
        ArgumentNullException.ThrowIfNull(rankFallback);
        _rankFallback = rankFallback;
        return this;
    }

    public EnumStateMachineBuilder<TEnum> UseRankOnlyValidation()
    {
        // Switches IsReachable from graph search to rank comparison, so transitions added on this
        // builder no longer affect reachability.
        _useRankOnlyValidation = true;
        return this;
    }

    public EnumStateMachine<TEnum> Build()
    {
        ValidateUniqueRanks();

        // Frozen copies detach the machine from this builder, so later builder calls do not change
        // a machine that is already built.
        var configuration = new EnumStateMachineConfiguration<TEnum>
        {
            TerminalStatuses = _terminalStatuses.ToFrozenSet(),
            Ranks = _ranks.ToFrozenDictionary(),
            AllowedTransitions = _allowedTransitions.ToFrozenDictionary(
                static pair => pair.Key,
                static pair => pair.Value.ToFrozenSet()),
            RankFallback = _rankFallback,
            UseRankOnlyValidation = _useRankOnlyValidation
        };

        return new EnumStateMachine<TEnum>(configuration);
    }
    
    private void ValidateUniqueRanks()
    {
        var usedRanks = new HashSet<int>();
        foreach (var value in Enum.GetValues<TEnum>())
        {
            // Every enum value is checked, not only configured ones, using the same
            // configured-or-fallback rule as GetRank. For example, with A=0 and B=1, calling
            // WithRank(A, 1) gives A rank 1 and B rank 1 by fallback, so Build throws.
            var rank = _ranks.TryGetValue(value, out var configuredRank) ? configuredRank : _rankFallback(value);
            if (!usedRanks.Add(rank))
                throw new InvalidOperationException($"{typeof(TEnum).Name} Enum state machine ranks must be unique. Duplicate rank found: {rank} for enum value {value}.");
        }
    }
}
