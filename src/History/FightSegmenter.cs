using AionDPS.Combat;

namespace AionDPS.History;

/// <summary>One fight on a target: its hits, from the first to the last.</summary>
public sealed record FightSegment(int TargetId, DateTime Start, DateTime End, IReadOnlyList<DamageEvent> Hits)
{
    public TimeSpan Duration => End - Start;
}

public static class FightSegmenter
{
    /// <summary>
    /// Cuts the damaging hits on the target into fights wherever two hits in a row are more than
    /// <paramref name="gapSeconds"/> apart (the target is taken to have respawned).
    /// </summary>
    public static IEnumerable<FightSegment> Segment(IReadOnlyList<DamageEvent> events, int targetId, double gapSeconds)
    {
        var current = new List<DamageEvent>();
        foreach (var hit in events.Where(ev => !ev.IsHeal && ev.TargetObjectId == targetId).OrderBy(ev => ev.Timestamp))
        {
            if (current.Count > 0 && (hit.Timestamp - current[^1].Timestamp).TotalSeconds > gapSeconds)
            {
                yield return new FightSegment(targetId, current[0].Timestamp, current[^1].Timestamp, current);
                current = [];
            }
            current.Add(hit);
        }
        if (current.Count > 0)
            yield return new FightSegment(targetId, current[0].Timestamp, current[^1].Timestamp, current);
    }
}
