namespace AionDPS.Combat;

/// <summary>
/// The <b>target-ownership</b> rule that keys the meter. It is evaluated on the whole buffer at
/// once: the targets you hit or were hit by are engaged, every source that hit an engaged target
/// is engaged too, and whatever those sources reached joins the engaged set.
/// </summary>
public static class EngagedTargets
{
    /// <summary>
    /// The events the meter should count. With no hit from or on you at all, every event is kept.
    /// </summary>
    public static List<DamageEvent> Filter(IReadOnlyList<DamageEvent> events, int youId)
    {
        var engaged = new HashSet<int>();
        foreach (var damage in events)
        {
            // A hit you deal to yourself takes the first branch, so you become an engaged target.
            if (damage.SourceObjectId == youId)
                engaged.Add(damage.TargetObjectId);
            else if (damage.TargetObjectId == youId)
                engaged.Add(damage.SourceObjectId);
        }
        // With no hit from or on you, the target filter would drop everything, so the whole buffer
        // is returned as a new list.
        if (engaged.Count == 0)
            return [.. events];

        // Inbound adds every source that hit an engaged target; outbound adds every target one of
        // those sources reached (multi-target skills; several attackers at once).
        var engagedSources = new HashSet<int> { youId };
        foreach (var damage in events)                                         // inbound
        {
            if (engaged.Contains(damage.TargetObjectId))
                engagedSources.Add(damage.SourceObjectId);
        }
        // Because youId is a source, hits landing on you are kept, as are hits on any source that
        // struck an engaged target.
        engaged.UnionWith(engagedSources);
        // Only one round of expansion is made, so targets reached here do not pull in further
        // sources.
        engaged.UnionWith(events.Where(e => engagedSources.Contains(e.SourceObjectId)).Select(e => e.TargetObjectId)); // outbound

        // Events are kept by their target alone, whatever their source.
        return [.. events.Where(e => engaged.Contains(e.TargetObjectId))];
    }
}
