namespace AionDPS.Combat;

/// <summary>
/// Damage per second by source over the span each rate names. Heals never count, and a span of
/// zero (no hit, or a single instant) gives a null rate instead of a division by zero.
/// </summary>
public static class DpsCalculator
{
    /// <summary>The source's damage on the target over the target's window: its first to last hit by anyone.</summary>
    public static double? TargetIDps(IReadOnlyList<DamageEvent> hits, int targetId, int sourceId) =>
        Rate(Damage(hits).Where(hit => hit.TargetObjectId == targetId && hit.SourceObjectId == sourceId).Sum(hit => hit.Amount),
            TargetWindow(hits, targetId));

    /// <summary>Each source's damage over one wall clock shared by all: the first to the last hit of the list.</summary>
    public static Dictionary<int, double?> AllDpsWallClockBySource(IEnumerable<DamageEvent> hits)
    {
        var damage = Damage(hits).ToList();
        return BySource(damage, Span(damage));
    }

    /// <summary>Each source's damage on the target over the target's window, the same for every source that hit it.</summary>
    public static Dictionary<int, double?> SharedTargetWindowDpsBySource(IEnumerable<DamageEvent> hits, int targetId)
    {
        var onTarget = Damage(hits).Where(hit => hit.TargetObjectId == targetId).ToList();
        return BySource(onTarget, Span(onTarget));
    }

    /// <summary>Each source's damage over the active time of all sources together (see <see cref="ActiveDuration"/>).</summary>
    public static Dictionary<int, double?> AllDpsActiveOnlyBySource(IEnumerable<DamageEvent> hits, TimeSpan gap)
    {
        var damage = Damage(hits).ToList();
        return BySource(damage, ActiveDuration(damage, damage.Select(hit => hit.SourceObjectId).ToHashSet(), gap));
    }

    /// <summary>
    /// The time the given sources spent fighting: the steps between their hits in time order, leaving out
    /// every pause longer than <paramref name="gap"/>.
    /// </summary>
    public static TimeSpan ActiveDuration(IEnumerable<DamageEvent> hits, ISet<int> sources, TimeSpan gap)
    {
        var times = Damage(hits).Where(hit => sources.Contains(hit.SourceObjectId)).Select(hit => hit.Timestamp).Order().ToList();
        var active = TimeSpan.Zero;
        for (var i = 1; i < times.Count; i++)
            if (times[i] - times[i - 1] <= gap)
                active += times[i] - times[i - 1];
        return active;
    }

    /// <summary>The target's window: its first to last damaging hit in the list.</summary>
    internal static TimeSpan TargetWindow(IEnumerable<DamageEvent> hits, int targetId) =>
        Span(Damage(hits).Where(hit => hit.TargetObjectId == targetId).ToList());

    internal static double? Rate(long damage, TimeSpan span) => span > TimeSpan.Zero ? damage / span.TotalSeconds : null;

    private static Dictionary<int, double?> BySource(IEnumerable<DamageEvent> damage, TimeSpan span) =>
        damage.GroupBy(hit => hit.SourceObjectId).ToDictionary(group => group.Key, group => Rate(group.Sum(hit => hit.Amount), span));

    private static TimeSpan Span(IReadOnlyCollection<DamageEvent> hits) =>
        hits.Count == 0 ? TimeSpan.Zero : hits.Max(hit => hit.Timestamp) - hits.Min(hit => hit.Timestamp);

    private static IEnumerable<DamageEvent> Damage(IEnumerable<DamageEvent> hits) => hits.Where(hit => !hit.IsHeal);
}
