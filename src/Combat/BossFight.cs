namespace AionDPS.Combat;

/// <summary>The fight the meter shows when one target is chosen.</summary>
public static class BossFight
{
    /// <summary>
    /// The damaging hits of the shown fight on <paramref name="targetId"/> between the bounds; an open bound
    /// takes the target's first or last hit. A boss fight also holds the hits on its adds (targets that are
    /// neither players, bosses nor decoys); a player target also holds the hits it dealt, so both sides show.
    /// </summary>
    public static List<DamageEvent> ShownHits(IEnumerable<DamageEvent> damage, int targetId, DateTime? windowStart,
        DateTime? windowEnd, Func<int, bool> isBossTarget, Func<int, bool> isPlayer, Func<int, bool> isDecoy)
    {
        var hits = damage.Where(hit => !hit.IsHeal).ToList();
        var onTarget = hits.Where(hit => hit.TargetObjectId == targetId).ToList();
        if (onTarget.Count == 0) return [];
        var start = windowStart ?? onTarget.Min(hit => hit.Timestamp);
        var end = windowEnd ?? onTarget.Max(hit => hit.Timestamp);
        var boss = isBossTarget(targetId);
        var player = isPlayer(targetId);
        return hits.Where(hit => hit.Timestamp >= start && hit.Timestamp <= end
            && (hit.TargetObjectId == targetId
                || (boss && !isPlayer(hit.TargetObjectId) && !isBossTarget(hit.TargetObjectId) && !isDecoy(hit.TargetObjectId))
                || (player && hit.SourceObjectId == targetId)))
            .ToList();
    }

    /// <summary>The source's damage in the shown fight over the target's window; null without such a window.</summary>
    public static double? Dps(IReadOnlyList<DamageEvent> shown, int targetId, int sourceId) =>
        DpsCalculator.Rate(shown.Where(hit => !hit.IsHeal && hit.SourceObjectId == sourceId).Sum(hit => hit.Amount),
            DpsCalculator.TargetWindow(shown, targetId));
}
