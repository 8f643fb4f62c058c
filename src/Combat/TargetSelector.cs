namespace AionDPS.Combat;

/// <summary>How the meter picks the target it shows.</summary>
public enum TargetSelectionMode
{
    /// <summary>The target that took the most damage in the last window, with its hits of that window.</summary>
    WindowedDps,
    /// <summary>The target of the local player's latest hit, with all its hits.</summary>
    Combat,
    /// <summary>The boss hit last; the meter shows its whole fight, up to the kill.</summary>
    Kills,
    /// <summary>The boss that took the most damage in the last window, with all its hits.</summary>
    BossTargets,
    /// <summary>No single target: every hit of the last all-targets window.</summary>
    AllTargets,
}

public static class TargetSelectionDefaults
{
    /// <summary>30 s, which lies in the range of both the target window (5–30 s) and the all-targets window (30–300 s).</summary>
    public static TimeSpan Window { get; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Picks the target the meter shows and the hits that count for it. Only a boss is locked on (its id is
/// returned); other targets, such as open-world mobs and training dummies, are shown without a target id.
/// </summary>
public static class TargetSelector
{
    public static TargetSelectionResult Select(IReadOnlyList<DamageEvent> damage, TargetSelectionMode mode, int? localPlayerId,
        Func<int, bool> isBossTarget, Func<int, bool> isEligible, TimeSpan window, TimeSpan allTargetsWindow, bool allTrainingTargets)
    {
        // Heals, hits on the local player and hits on excluded decoys never pick a target.
        var hits = damage.Where(hit => !hit.IsHeal && hit.TargetObjectId != localPlayerId && isEligible(hit.TargetObjectId))
            .OrderBy(hit => hit.Timestamp).ToList();
        if (hits.Count == 0) return new TargetSelectionResult([], null);
        if (mode == TargetSelectionMode.AllTargets) return new TargetSelectionResult(Recent(hits, allTargetsWindow), null);

        var recent = Recent(hits, window);
        var targetId = mode switch
        {
            // Without a known local player, the latest hit of anyone gives the combat target.
            TargetSelectionMode.Combat => hits.Where(hit => localPlayerId is null || hit.SourceObjectId == localPlayerId)
                .Select(hit => (int?)hit.TargetObjectId).LastOrDefault(),
            TargetSelectionMode.Kills => hits.Where(hit => isBossTarget(hit.TargetObjectId)).Select(hit => (int?)hit.TargetObjectId).LastOrDefault(),
            TargetSelectionMode.BossTargets => MostDamaged(recent.Where(hit => isBossTarget(hit.TargetObjectId))),
            _ => MostDamaged(recent),
        };
        if (targetId is { } id && isBossTarget(id))
            return new TargetSelectionResult((mode == TargetSelectionMode.WindowedDps ? recent : hits).Where(hit => hit.TargetObjectId == id).ToList(), id);

        // No boss to lock on: the recent hits on other targets are shown together, or only those on the most
        // damaged one when the training-target choice asks for the highest damage.
        var others = recent.Where(hit => !isBossTarget(hit.TargetObjectId)).ToList();
        if (!allTrainingTargets && MostDamaged(others) is { } top)
            others = others.Where(hit => hit.TargetObjectId == top).ToList();
        return new TargetSelectionResult(others, null);
    }

    /// <summary>The hits of the last <paramref name="window"/> before the latest hit (the list is in time order).</summary>
    private static List<DamageEvent> Recent(List<DamageEvent> hits, TimeSpan window) =>
        hits.Where(hit => hit.Timestamp >= hits[^1].Timestamp - window).ToList();

    private static int? MostDamaged(IEnumerable<DamageEvent> hits) =>
        hits.GroupBy(hit => hit.TargetObjectId).OrderByDescending(group => group.Sum(hit => hit.Amount))
            .Select(group => (int?)group.Key).FirstOrDefault();
}
