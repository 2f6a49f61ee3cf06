/*
 * Answers questions about an enum-based status workflow from a frozen configuration built by
 * EnumStateMachineBuilder: each value's rank, whether it is terminal, and whether one value can
 * reach another. Reachability is decided either by rank order alone or by a breadth-first walk of
 * the allowed-transition graph. ResolveBounds reduces a set of known statuses to its lowest- and
 * highest-ranked members. CanApplyStatus then uses those bounds to decide whether an incoming
 * status may be accepted.
 */
using System.Collections.Frozen;

namespace telmeRex.ServicePlatform.StateMachines;

public sealed class EnumStateMachine<TEnum> where TEnum : struct, Enum
{
    private readonly EnumStateMachineConfiguration<TEnum> _configuration;

    internal EnumStateMachine(EnumStateMachineConfiguration<TEnum> configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// A configured rank wins; any other value uses the fallback, which by default is the enum's
    /// numeric value.
    /// </summary>
    public int GetRank(TEnum status) =>
        _configuration.Ranks.TryGetValue(status, out var rank)
            ? rank
            : _configuration.RankFallback(status);

    public bool IsTerminal(TEnum status) =>
        _configuration.TerminalStatuses.Contains(status);

    public bool IsReachable(TEnum from, TEnum to)
    {
        if (_configuration.UseRankOnlyValidation)
            return IsReachableByRank(from, to);

        return IsReachableByGraph(from, to);
    }

    /// <summary>
    /// With no known statuses, any status is accepted. A higher rank than the current maximum is
    /// accepted only if it is reachable from the maximum or from the minimum. A lower rank is
    /// rejected, and an equal rank is accepted. For example, with Min=A(1) and Max=C(3), incoming
    /// D(4) needs C→D or A→D, while incoming B(2) returns false.
    /// </summary>
    public bool CanApplyStatus(TEnum incomingStatus, EnumStateMachineKnownBounds<TEnum> knownBounds)
    {
        if (knownBounds.IsEmpty)
            return true;

        // If only one bound is set, it serves as both the current status and the floor.
        var current = knownBounds.Max ?? knownBounds.Min!.Value;
        var floor = knownBounds.Min ?? knownBounds.Max!.Value;
        var incomingRank = GetRank(incomingStatus);
        var currentRank = GetRank(current);

        if (incomingRank > currentRank)
            return IsReachable(current, incomingStatus) || IsReachable(floor, incomingStatus);

        if (incomingRank < currentRank)
            return false;

        return true;
    }

    public EnumStateMachineKnownBounds<TEnum> ResolveBounds(IEnumerable<TEnum> knownStatuses)
    {
        // The sequence is materialised once, so the count and both ordering passes see the same
        // items.
        var statuses = knownStatuses as IReadOnlyCollection<TEnum> ?? knownStatuses.ToList();
        // Empty input gives default bounds, where both are null and IsEmpty is true.
        if (statuses.Count == 0)
            return default;

        return new EnumStateMachineKnownBounds<TEnum>
        {
            Min = ResolveLowestStatus(statuses),
            Max = ResolveHighestStatus(statuses)
        };
    }

    /// <summary>
    /// First throws InvalidOperationException on an empty sequence; ties in rank keep the earliest
    /// item because OrderBy is stable.
    /// </summary>
    public TEnum ResolveHighestStatus(IEnumerable<TEnum> statuses) =>
        statuses.OrderByDescending(GetRank).First();

    public TEnum ResolveLowestStatus(IEnumerable<TEnum> statuses) =>
        statuses.OrderBy(GetRank).First();

    private bool IsReachableByRank(TEnum from, TEnum to)
    {
        if (EqualityComparer<TEnum>.Default.Equals(from, to))
            return true;

        if (IsTerminal(from))
            return false;

        // Without the graph, any non-terminal status may move to any status of equal or higher
        // rank.
        return GetRank(from) <= GetRank(to);
    }

    private bool IsReachableByGraph(TEnum from, TEnum to)
    {
        if (EqualityComparer<TEnum>.Default.Equals(from, to))
            return true;

        // A terminal starting status reaches only itself, and that case is settled above.
        if (IsTerminal(from))
            return false;

        var visited = new HashSet<TEnum>();
        var queue = new Queue<TEnum>();
        queue.Enqueue(from);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The visited set keeps cycles in the transition graph from looping; a status may be
            // enqueued more than once but is expanded only once.
            if (!visited.Add(current))
                continue;

            if (EqualityComparer<TEnum>.Default.Equals(current, to))
                return true;

            // A status with no entry in AllowedTransitions is a dead end for the search.
            if (!_configuration.AllowedTransitions.TryGetValue(current, out var next))
                continue;

            foreach (var status in next)
            {
                queue.Enqueue(status);
            }
        }

        return false;
    }
}
