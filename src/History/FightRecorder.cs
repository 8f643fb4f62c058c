using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.History;

/// <summary>
/// Replays fight detection over the events gathered during the session and stores, in the local
/// history, the encounters whose target was defeated, once a grace time has passed since their last
/// hit (so that a respawn of the target, which extends the fight, still ends up in one record). Each
/// window is stored only once.
/// </summary>
public sealed class FightRecorder
{
    private readonly FightStore _store;
    private readonly HashSet<(int targetId, DateTime start)> _recorded = new();

    /// <summary>Time without a hit to wait before a window counts as a finished fight.</summary>
    public TimeSpan CompletionDelay { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Longest pause between two hits of one fight (beyond it, the target is taken to have respawned).</summary>
    public TimeSpan SegmentGap { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Shortest fight that is stored.</summary>
    public TimeSpan MinDuration { get; init; } = TimeSpan.FromSeconds(10);

    public FightRecorder(FightStore store)
    {
        _store = store;
    }

    /// <summary>Number of fights stored since the session began.</summary>
    public int Recorded { get; private set; }

    /// <summary>
    /// Stores the finished fights whose grace time has passed at <paramref name="now"/>.
    /// With <paramref name="flushAll"/>, also stores those still "active" (for when the capture stops,
    /// for example on a zone change).
    /// </summary>
    public int Tick(IReadOnlyList<DamageEvent> events, DateTime now, FightContext context, bool flushAll = false,
        IReadOnlyList<ConsumableEvent>? consumables = null)
    {
        var added = 0;
        // Null consumables become an empty list, so the counts below are zero instead of failing.
        consumables ??= Array.Empty<ConsumableEvent>();

        // PvP fights first (targets are players): the hits between players are segmented.
        foreach (var pvp in SegmentPvp(events, context, Math.Max(1, CompletionDelay.TotalSeconds - 0.001)))
        {
            // The PvP gap is CompletionDelay minus a millisecond (at least 1 s), so a segment is
            // only flushed once no further hit could still join it; with the default 20 s, hits
            // 19.999 s apart stay in one fight.
            if (!(flushAll || now - pvp.End >= CompletionDelay)) continue;
            // PvP fights share int.MinValue as target id, so their key can never clash with a real
            // target id and is told apart by start time alone.
            var pvpKey = (int.MinValue, pvp.Start);
            if (_recorded.Contains(pvpKey)) continue;
            _store.Insert(DescribePvp(pvp, events, consumables, context));
            _recorded.Add(pvpKey);
            Recorded++;
            added++;
        }

        // The target list is rebuilt from all session events on every tick; _recorded is what
        // keeps an already stored segment from being inserted again.
        foreach (var targetId in events.Where(ev => !ev.IsHeal).Select(ev => ev.TargetObjectId).Distinct().ToList())
        {
            if (context.IsPlayer(targetId)) continue;
            var targetName = context.NameOf(targetId);
            if (FightSummary.IsUnresolvedTargetName(targetName)) continue;
            if (context.IsIgnoredTarget(targetName)) continue; // NPCs, guides, storage: not a fight
            var training = context.IsTrainingTarget(targetId, targetName);
            // In training any non-player target counts (the test target may be untagged and its death
            // state is unreliable out of combat); otherwise a tagged boss seen "dead" is required.
            if (!training && !context.IsBoss(targetId)) continue;

            foreach (var segment in FightSegmenter.Segment(events, targetId, SegmentGap.TotalSeconds))
            {
                // The defeat check looks 5 s past the last hit, so a death reported just after the
                // final blow still counts as a kill.
                if (!training && !context.WasDefeatedDuring(targetId, segment.Start, segment.End.AddSeconds(5))) continue;
                // Unless flushAll is set, a segment is held back until CompletionDelay has passed
                // since its last hit and no hit within SegmentGap can extend it any more, so a
                // respawned target still joins the same record.
                if (!(flushAll || (now - segment.End >= CompletionDelay && now - segment.End > SegmentGap))) continue;
                // Short segments are dropped only after the defeat and delay checks; a dropped one
                // is not remembered and is checked again on later ticks.
                if (segment.Duration < MinDuration) continue;
                var key = (targetId, segment.Start);
                if (_recorded.Contains(key)) continue;

                _store.Insert(Describe(segment, targetName, events, consumables, context));
                _recorded.Add(key);
                Recorded++;
                added++;
            }
        }

        return added;
    }

    /// <summary>Forgets which fights were stored (server or character change, new capture).</summary>
    public void Reset() => _recorded.Clear();

    private static FightDetail Describe(FightSegment segment, string targetName, IReadOnlyList<DamageEvent> allEvents,
        IReadOnlyList<ConsumableEvent> allConsumables, FightContext context)
    {
        // The window takes every event in the time range, including those against other targets,
        // since heals and damage taken are read from it.
        var window = allEvents
            .Where(ev => ev.Timestamp >= segment.Start && ev.Timestamp <= segment.End)
            .OrderBy(ev => ev.Timestamp).ToList();

        // Healers are participants even if they never hit the target; ids that are not players
        // (pets, adds) are dropped.
        var participantIds = segment.Hits.Select(h => h.SourceObjectId)
            .Concat(window.Where(ev => ev.IsHeal).Select(ev => ev.SourceObjectId))
            .Distinct()
            .Where(context.IsPlayer)
            .ToList();

        var participants = new List<FightParticipant>();
        var deathsByPlayer = FindDeaths(participantIds, segment.Start, segment.End, window, context);
        // Resurrection stones used during the fight or just after, by character.
        var stonesByPlayer = allConsumables
            .Where(e => e.IsResurrectionSpiritstone && e.Timestamp >= segment.Start
                && e.Timestamp <= segment.End.AddSeconds(AionDPS.Combat.Deaths.BlowWindow.TotalSeconds))
            .GroupBy(e => e.ActorObjectId)
            .ToDictionary(g => g.Key, g => g.Count());
        foreach (var id in participantIds)
        {
            var dealt = segment.Hits.Where(h => h.SourceObjectId == id).ToList();
            participants.Add(new FightParticipant(
                context.NameOf(id),
                context.ClassOf(id),
                context.FactionOf(id),
                context.IsSelf(id),
                context.IsEnemy(id),
                dealt.Sum(h => h.Amount),
                DpsCalculator.TargetIDps(segment.Hits, segment.TargetId, id),
                window.Where(ev => ev.IsHeal && ev.SourceObjectId == id).Sum(ev => ev.Amount),
                window.Where(ev => !ev.IsHeal && ev.SourceObjectId == segment.TargetId && ev.TargetObjectId == id).Sum(ev => ev.Amount),
                deathsByPlayer.TryGetValue(id, out var deaths) ? deaths.Count : 0,
                stonesByPlayer.GetValueOrDefault(id)));
        }

        // Participants are sorted by damage, highest first, which also makes FirstOrDefault pick
        // the local player wherever they rank.
        participants.Sort((a, b) => b.Damage.CompareTo(a.Damage));

        // The name map covers every source and target in the window, not only participants, so
        // bosses and adds can be labelled in the detail.
        var names = window.SelectMany(ev => new[] { ev.SourceObjectId, ev.TargetObjectId })
            .Distinct()
            .ToDictionary(id => id, context.NameOf);

        var trainingTarget = context.IsTrainingTarget(segment.TargetId, targetName);
        var summary = new FightSummary(
            Id: 0,
            Game: context.Game,
            ServerName: context.ServerName,
            StartedAt: segment.Start,
            EndedAt: segment.End,
            TargetName: targetName,
            // The training dummy is tagged as a boss but is not one, so it gets a class of its own.
            Kind: trainingTarget ? "training" : "pve",
            TotalDamage: segment.Hits.Sum(h => h.Amount),
            ParticipantCount: participants.Count,
            SelfName: participants.FirstOrDefault(p => p.IsSelf)?.Name,
            InstanceName: trainingTarget ? null : context.InstanceOf(segment.TargetId),
            ContentType: trainingTarget ? null : context.ContentTypeOf(segment.TargetId),
            Outcome: trainingTarget ? null : "kill",
            PvpKind: null,
            TotalDeaths: participants.Sum(p => p.Deaths),
            TotalSpiritstones: participants.Sum(p => p.Spiritstones));

        // Consumables used during the fight: the summary's window is widened by a few seconds to catch
        // those used right after the last attack (e.g. a resurrection stone).
        var summaryConsumables = allConsumables
            .Where(e => e.Timestamp >= segment.Start && e.Timestamp <= segment.End.Add(AionDPS.Combat.Deaths.BlowWindow))
            .ToList();

        return new FightDetail(summary, participants, window, names, summaryConsumables);
    }

    // --- PvP fights (targets are players) ---

    /// <summary>Segments the PvP (player against player) hits by how close in time they are.</summary>
    private static List<FightSegment> SegmentPvp(IReadOnlyList<DamageEvent> events, FightContext context,
        double gapSeconds)
    {
        var hits = events
            .Where(e => !e.IsHeal && e.SourceObjectId != e.TargetObjectId
                && context.IsPlayer(e.SourceObjectId) && context.IsPlayer(e.TargetObjectId))
            .OrderBy(e => e.Timestamp)
            .ToList();

        var segments = new List<FightSegment>();
        if (hits.Count == 0) return segments;

        var current = new List<DamageEvent> { hits[0] };
        foreach (var hit in hits.Skip(1))
        {
            if ((hit.Timestamp - current[^1].Timestamp).TotalSeconds <= gapSeconds)
                current.Add(hit);
            else
            {
                // int.MinValue marks a segment that spans several player targets rather than one
                // object, matching the key used in Tick.
                segments.Add(new FightSegment(int.MinValue, current[0].Timestamp, current[^1].Timestamp, current));
                current = new List<DamageEvent> { hit };
            }
        }
        segments.Add(new FightSegment(int.MinValue, current[0].Timestamp, current[^1].Timestamp, current));
        return segments;
    }

    /// <summary>Builds the detail of a PvP fight: the participants are the players involved (both factions).</summary>
    private static FightDetail DescribePvp(FightSegment segment, IReadOnlyList<DamageEvent> allEvents,
        IReadOnlyList<ConsumableEvent> allConsumables, FightContext context)
    {
        var window = allEvents
            .Where(e => e.Timestamp >= segment.Start && e.Timestamp <= segment.End)
            .OrderBy(e => e.Timestamp).ToList();

        var pvpHits = segment.Hits;
        var participantIds = pvpHits.SelectMany(e => new[] { e.SourceObjectId, e.TargetObjectId })
            .Concat(window.Where(e => e.IsHeal).Select(e => e.SourceObjectId))
            .Distinct().Where(context.IsPlayer).ToList();

        var deathsByPlayer = FindDeaths(participantIds, segment.Start, segment.End, window, context);

        // Killing blows by player.
        var killsByPlayer = new Dictionary<int, int>();
        // A death without a killing blow adds no kill; one player can be credited with several
        // kills in the same fight.
        foreach (var deaths in deathsByPlayer.Values)
            foreach (var death in deaths)
                if (death.KillingBlow is { } killer)
                    killsByPlayer[killer.SourceObjectId] = killsByPlayer.GetValueOrDefault(killer.SourceObjectId) + 1;

        var stonesByPlayer = allConsumables
            .Where(e => e.IsResurrectionSpiritstone && e.Timestamp >= segment.Start
                && e.Timestamp <= segment.End.AddSeconds(AionDPS.Combat.Deaths.BlowWindow.TotalSeconds))
            .GroupBy(e => e.ActorObjectId)
            .ToDictionary(g => g.Key, g => g.Count());

        // Math.Max guards against a negative span, since hits are sorted and End should never be
        // before Start.
        var seconds = Math.Max(0, (segment.End - segment.Start).TotalSeconds);
        var participants = participantIds.Select(id =>
        {
            var dealt = pvpHits.Where(e => e.SourceObjectId == id).ToList();
            var name = context.NameOf(id);
            var cls = context.ClassOf(id);
            var faction = context.FactionOf(id);
            var isSelf = context.IsSelf(id);
            var isEnemy = context.IsEnemy(id);
            var taken = pvpHits.Where(e => e.TargetObjectId == id).Sum(e => e.Amount);
            // A PvP segment made of one hit has zero length, so DPS is left null instead of
            // dividing by zero.
            var dps = seconds > 0 ? dealt.Sum(e => e.Amount) / seconds : (double?)null;
            return new FightParticipant(name, cls, faction, isSelf, isEnemy,
                dealt.Sum(e => e.Amount),
                dps,
                window.Where(e => e.IsHeal && e.SourceObjectId == id).Sum(e => e.Amount),
                taken,
                deathsByPlayer.TryGetValue(id, out var deaths) ? deaths.Count : 0,
                stonesByPlayer.GetValueOrDefault(id),
                killsByPlayer.GetValueOrDefault(id),
                dealt.Count == 0 ? 0 : dealt.Max(e => e.Amount));
        }).OrderByDescending(p => p.Damage).ToList();

        var names = window.SelectMany(e => new[] { e.SourceObjectId, e.TargetObjectId })
            .Concat(allConsumables.Where(e => e.Timestamp >= segment.Start && e.Timestamp <= segment.End)
                .SelectMany(e => new[] { e.ActorObjectId, e.TargetObjectId }))
            .Distinct().ToDictionary(id => id, context.NameOf);

        // The local player is left out of the target names, so a duel against one opponent is
        // titled with that opponent's name; any other count falls back to "PvP".
        var targetNames = pvpHits.Where(e => !context.IsSelf(e.TargetObjectId)).Select(e => e.TargetObjectId).Distinct().Select(context.NameOf)
            .Where(name => !FightSummary.IsUnresolvedTargetName(name)).ToList();
        var targetName = targetNames.Count == 1 ? targetNames[0] : "PvP";

        var summary = new FightSummary(
            Id: 0,
            Game: context.Game,
            ServerName: context.ServerName,
            StartedAt: segment.Start,
            EndedAt: segment.End,
            TargetName: targetName,
            Kind: "pvp",
            TotalDamage: pvpHits.Sum(e => e.Amount),
            ParticipantCount: participants.Count,
            SelfName: participants.FirstOrDefault(p => p.IsSelf)?.Name,
            InstanceName: null,
            ContentType: "pvp",
            Outcome: null,
            PvpKind: context.PvpKind,
            TotalDeaths: participants.Sum(p => p.Deaths),
            TotalSpiritstones: participants.Sum(p => p.Spiritstones));

        var summaryConsumables = allConsumables
            .Where(e => e.Timestamp >= segment.Start && e.Timestamp <= segment.End.Add(AionDPS.Combat.Deaths.BlowWindow))
            .ToList();

        return new FightDetail(summary, participants, window, names, summaryConsumables);
    }

    /// <summary>Groups, by player, the HP log and the hits taken, to tell their deaths during the fight.</summary>
    private static Dictionary<int, List<Death>> FindDeaths(IEnumerable<int> playerIds, DateTime start, DateTime end,
        IReadOnlyList<DamageEvent> window, FightContext context)
    {
        var result = new Dictionary<int, List<Death>>();
        foreach (var id in playerIds)
        {
            // HP samples run BlowWindow past the fight end so a death registered just after the
            // last hit can still be found; without a sample source the list is empty and only hits
            // taken remain.
            var hps = context.HpSamplesOf?.Invoke(id, start, end.Add(AionDPS.Combat.Deaths.BlowWindow))
                      ?? Array.Empty<(DateTime, long)>();
            var taken = window.Where(e => !e.IsHeal && e.TargetObjectId == id).ToList();
            result[id] = AionDPS.Combat.Deaths.Find(id, hps, taken);
        }
        return result;
    }
}
