using System.Collections.Generic;
using System.Linq;

namespace AionDPS.Combat;

/// <summary>
/// One row of the per-skill breakdown shown under the DPS applet.
/// Crit/proc counters are over non-tick hits.
/// </summary>
public sealed record SkillUsage( string Skill, int Hits, int CritHits, long Total, long Min, long Max, int SkillId = 0, int ParryHits = 0, int PerfectHits = 0, int DoubleHits = 0, int BackHits = 0, int FrontalHits = 0, int PowerShardHits = 0, int MultiHitCasts = 0, int ExtraHits = 0 )
{
    // SkillId is the first non-zero skill id among the row's events, 0 when
    // none of them carries one.

    // The proc counters let the row label the skill's proc rate from actual
    // impacts: parry, perfect, double, back, frontal and power-shard hits.

    // MultiHitCasts is how many of the row's casts sent extra impact entries
    // (the packet's multiCount); ExtraHits is the total extra impacts beyond
    // the main one.
}

/// <summary>
/// Rows come out with the highest Total first.
/// </summary>
public static class SkillBreakdown
{
    /// <summary>
    /// Group either the direct or healing events by skill, ordered by the
    /// tallied total. Hits are counted over main impacts only, without ticks.
    /// </summary>
    /// <remarks>
    /// With no main impact, the raw events stand in for the hit count and the
    /// min/max values.
    /// </remarks>
    public static List<SkillUsage> For( IReadOnlyList<DamageEvent> events, bool isHeal = false )
    {
        // Events without a skill name are grouped into an auto-attack row.
        return events.Where( e => e.IsHeal == isHeal )
            .ToList()
            .GroupBy( e => e.Skill ?? "(auto attack)" )
            .Select( g =>
            {
                // Ticks are excluded so crit, proc and multi-hit counts and the hit count reflect
                // direct impacts only; a damage-over-time skill with only ticks yields zero crits.
                var hits = g.Where( e => !e.IsTick ).ToList();
                // Falling back to every event keeps Min and Max defined for tick-only skills,
                // since Min and Max throw on an empty list; each group has at least one event.
                var pool = hits.Count > 0 ? hits : g.ToList();

                var amounts = pool.Select( e => e.Amount ).ToList();

                // Crits are counted over non-tick hits even when the pool fell back to ticks, so
                // CritHits can be 0 while Hits is nonzero.
                var critHits = hits.Count( e => e.IsCritical );
                // Total sums every event including ticks, so Total can exceed the pool's sum; e.g.
                // hits 100 and 200 plus ticks 10 and 10 give Total 320, Min 100, Max 200.
                return new SkillUsage( g.Key, amounts.Count, critHits, g.Sum( e => e.Amount ), amounts.Min(), amounts.Max(), g.Select(e => e.SkillId).FirstOrDefault(id => id != 0), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.Parry ) ), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.Perfect ) ), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.Double ) ), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.Back ) ), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.Frontal ) ), hits.Count( e => e.Modifiers.HasFlag( DamageModifiers.PowerShard ) ), hits.Count( e => e.MultiHitCount > 0 ), hits.Sum( e => e.MultiHitCount ) );
            } )
            .OrderByDescending( s => s.Total )
            .ToList();
    }
}
