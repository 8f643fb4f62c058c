using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.History;

/// <summary>
/// Rejoue la détection de combats sur les évènements accumulés pendant la session et enregistre,
/// dans l'historique local, les rencontres dont la cible a été battue — dès qu'un temps de grâce s'est
/// écoulé après leur dernier coup (pour détecter une réapparition de la cible, qui prolonge le combat en
/// un seul enregistrement). Chaque fenêtre n'est enregistrée qu'une fois.
/// </summary>
public sealed class FightRecorder
{
    private readonly FightStore _store;
    private readonly HashSet<(int targetId, DateTime start)> _recorded = new();

    /// <summary>Temps sans coup à attendre avant de considérer une fenêtre comme un combat terminé.</summary>
    public TimeSpan CompletionDelay { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Pause maximale entre deux coups d'un même combat (au-delà, la cible est supposée réapparaître).</summary>
    public TimeSpan SegmentGap { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Durée minimale d'un combat pour qu'il soit enregistré.</summary>
    public TimeSpan MinDuration { get; init; } = TimeSpan.FromSeconds(10);

    public FightRecorder(FightStore store)
    {
        _store = store;
    }

    /// <summary>Nombre total de combats enregistrés depuis le début de la session.</summary>
    public int Recorded { get; private set; }

    /// <summary>
    /// Enregistre les combats terminés dont le temps de grâce est écoulé à l'instant <paramref name="now"/>.
    /// Avec <paramref name="flushAll"/>, enregistre aussi ceux encore « actifs » (utile à l'arrêt de la capture,
    /// par exemple lors d'un changement de zone).
    /// </summary>
    public int Tick(IReadOnlyList<DamageEvent> events, DateTime now, FightContext context, bool flushAll = false,
        IReadOnlyList<ConsumableEvent>? consumables = null)
    {
        var added = 0;
        // Null consumables become an empty list, so the counts below are zero instead of failing.
        consumables ??= Array.Empty<ConsumableEvent>();

        // D'abord les combats JcJ (cibles = joueurs) : on segmente les coups entre joueurs.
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
            if (context.IsIgnoredTarget(targetName)) continue; // PnJ/guides/consigne : pas un combat
            var training = context.IsTrainingTarget(targetId, targetName);
            // À l'entraînement, toute cible non-joueur est valable (la cible de test peut être non taguée
            // et l'état de mort n'est pas fiable hors-combat) ; sinon, on exige un boss taggé et vu « mort ».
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

    /// <summary>Oublie l'historique des enregistrements (changement de serveur/personnage, nouvelle capture).</summary>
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
        // Pierres de résurrection utilisées pendant le combat ou juste après, par personnage.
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
            // Le mannequin d'entraînement est taggé comme un boss mais n'en est pas un : on le classe à part.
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

        // Consommables posés pendant le combat : on élargit la fenêtre du résumé de quelques secondes
        // pour capter ceux posés dans le sillage de la dernière attaque (ex. pierre de résurrection).
        var summaryConsumables = allConsumables
            .Where(e => e.Timestamp >= segment.Start && e.Timestamp <= segment.End.Add(AionDPS.Combat.Deaths.BlowWindow))
            .ToList();

        return new FightDetail(summary, participants, window, names, summaryConsumables);
    }

    // --- Combats JcJ (cibles = joueurs) ---

    /// <summary>Segmente les coups JcJ (joueur contre joueur) par proximité temporelle.</summary>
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

    /// <summary>Construit le détail d'un combat JcJ : participants = joueurs impliqués (deux factions).</summary>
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

        // Frappes fatales par joueur (un joueur a pu faire plusieurs kills dans un combat).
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

    /// <summary>Groupe, par joueur, le journal de PV et les coups subis pour qualifier ses morts pendant le combat.</summary>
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
