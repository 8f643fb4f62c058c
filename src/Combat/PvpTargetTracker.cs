/*
 * Picks the enemy player the local player is fighting from each batch of damage and kill events,
 * and clears that choice after a death or a timeout. Update is called with each batch and the
 * current time. MarkDead and Clear act on the same three properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AionDPS.Combat.Sources;

namespace AionDPS.Combat;

/// <summary>
/// Tracks the enemy player the local player is currently hitting.
/// </summary>
public sealed class PvpTargetTracker
{
    public int? TargetId { get; private set; }
    public DateTime? LastHitAt { get; private set; }
    public DateTime? DiedAt { get; private set; }

    public static readonly TimeSpan ContactTimeout = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan DeadDisplayTime = TimeSpan.FromSeconds(2.5);

    public int? Update(int localPlayerId, IReadOnlyList<DamageEvent> damage,
        IReadOnlyList<KillEvent> deaths, Func<int, bool> isPlayer,
        Func<int, int?> summonOwnerOf, DateTime now)
    {
        // If the local player died in this batch, any target is dropped, even one hit in the same
        // batch.
        if (deaths.Any(death => death.VictimObjectId == localPlayerId))
        {
            Clear();
            return null;
        }

        var newest = damage
            .Where(hit => !hit.IsHeal
                && hit.Amount > 0
                && hit.TargetObjectId != localPlayerId
                && isPlayer(hit.TargetObjectId)
                && (hit.SourceObjectId == localPlayerId
                    || summonOwnerOf(hit.SourceObjectId) == localPlayerId))
            .OrderByDescending(hit => hit.Timestamp)
            .Cast<DamageEvent?>()
            .FirstOrDefault();

        // A fresh hit replaces the target and resets DiedAt, so switching targets discards the old
        // target's death.
        if (newest is { } newestHit)
        {
            TargetId = newestHit.TargetObjectId;
            LastHitAt = newestHit.Timestamp;
            DiedAt = null;
        }

        if (TargetId is { } targetId)
        {
            var targetDeath = deaths
                .Where(item => item.VictimObjectId == targetId)
                .OrderByDescending(item => item.Timestamp)
                .Cast<KillEvent?>()
                .FirstOrDefault();
            // Only deaths in this batch are checked; otherwise an earlier DiedAt stays.
            if (targetDeath is { } death)
                DiedAt = death.Timestamp;
        }

        // A dead target stays shown for 2.5 s after death; a living one clears 12 s after the last
        // hit.
        if ((DiedAt is { } died && now - died > DeadDisplayTime)
            || (DiedAt is null && LastHitAt is { } lastHit
                && now - lastHit > ContactTimeout))
        {
            Clear();
        }

        return TargetId;
    }

    public void MarkDead(DateTime at)
    {
        // Keeps the first recorded death; does nothing without a target.
        if (TargetId is not null && DiedAt is null)
            DiedAt = at;
    }

    public void Clear()
    {
        TargetId = null;
        LastHitAt = null;
        DiedAt = null;
    }
}
