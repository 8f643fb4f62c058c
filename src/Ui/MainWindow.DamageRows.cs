/*
 * Rebuilds the damage table from the live aggregator on each refresh. RefreshRows drops heals,
 * picks a target (manual, automatic through TargetSelector, or none in PvP), then computes
 * per-player damage, fight DPS, a 3-second current DPS and damage taken. Heal and taken modes
 * branch off early. Otherwise it chooses in-scope players, trims them to a limit, and keeps _rows
 * and _rowsByObjectId in step by removing stale rows and reusing existing ones. It then fills in
 * deaths, spiritstones and PvP text before ranking. _corpsIds and _groupNames are updated here
 * before IsInScope reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AionDPS.Aion2;
using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.Ui;

public partial class MainWindow
{
    /// <summary>Decides which rows the table should show.</summary>
    private void RefreshRows()
    {
        // The selectable target list follows the live aggregator.
        RefreshMobBossFilterItems();
        // Damage only: a heal is not outgoing damage.
        var damage = _aggregator.Events.Where(e => !e.IsHeal).ToList();
        // The engaged-target restriction feeds only target selection; the PvP and manual-target
        // paths below still read the unrestricted damage list.
        var displayedDamage = RestrictToEngagedTargets(damage);
        var directoryForTarget = (_source?.Entities as Aion2EntityDirectory);
        // A manual target or PvP mode skips the selector, and the empty result leaves the
        // automatic target null. The local player id is passed only when it is zero or more.
        var selection = _selectedTargetId is not null || _pvpOnly
            ? new TargetSelectionResult(Array.Empty<DamageEvent>(), null)
            : TargetSelector.Select(displayedDamage, _targetSelectionMode, directoryForTarget?.LocalPlayerId is >= 0 ? directoryForTarget.LocalPlayerId : null,
                targetId => IsMobBossFilterTarget(targetId, directoryForTarget), targetId => !ShouldExcludeCombatDecoyTarget(targetId, directoryForTarget),
                _targetSelectionWindow, _allTargetsWindow, _allTrainingTargets);
        // Kept in a field so OnSelectedTarget can fall back to it when nothing is selected by
        // hand.
        _automaticTargetId = selection.TargetId;
        // In PvP there is no boss to target, so the windows cover every hit instead.
        var shown = _pvpOnly ? damage.ToList()
            : (_selectedTargetId ?? (_targetSelectionMode == TargetSelectionMode.Kills ? selection.TargetId : null)) is { } shownTargetId
                ? ShownFightHits(damage, shownTargetId)
                : selection.Events.ToList();
        // A manual selection always wins over the automatic pick.
        var effectiveTargetId = _selectedTargetId ?? _automaticTargetId;
        var openWorldActiveOnly = UsesOpenWorldActiveTime(effectiveTargetId);
        // Damage totals cover only the shown hits, so they follow the chosen target or window.
        var damageBySource = shown.GroupBy(e => e.SourceObjectId).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        // The order of checks matters. PvP uses wall-clock DPS over the shown hits, and a known
        // target uses a window shared by all sources. Open-world active time drops gaps longer
        // than OpenWorldActiveGap. Otherwise wall-clock DPS is taken over the aggregator's whole
        // event list, not just the shown hits.
        var fightDps = _pvpOnly
            ? DpsCalculator.AllDpsWallClockBySource(shown)
            : effectiveTargetId is { } selectedTargetId
                ? DpsCalculator.SharedTargetWindowDpsBySource(shown, selectedTargetId)
                : openWorldActiveOnly
                    ? DpsCalculator.AllDpsActiveOnlyBySource(shown, OpenWorldActiveGap)
                    : DpsCalculator.AllDpsWallClockBySource(_aggregator.Events);
        // Example: 9000 damage by one source within the last 3 seconds gives 9000 / 3 = 3000
        // current DPS.
        var instantDps = CurrentDpsBySource(shown, DateTime.Now, TimeSpan.FromSeconds(3));
        var resolvedDirectory = (_source?.Entities as Aion2EntityDirectory);
        if (resolvedDirectory is not null)
            foreach (var name in resolvedDirectory.PartyNames)
                _groupNames.Add(name);
        // Recomputed before the IsInScope calls below. Self scope leaves it empty.
        _corpsIds = _scope != MeterScope.Self ? ComputeCorps(shown) : new HashSet<int>();
        // The span runs from the earliest to the latest shown hit. It is null when nothing is
        // shown, which empties the history, taken and spiritstone sets.
        var displayedSpan = shown.Count == 0
            ? ((DateTime, DateTime)?)null
            : (shown.Min(e => e.Timestamp), shown.Max(e => e.Timestamp));

        // Heal and damage-taken modes reuse the same fight window and resolver, but rank and present rows
        // through their own states so healing, taken damage, and outgoing DPS cannot be confused.
        if (IsHealMode && !_pvpOnly)
        {
            // Heal mode ranks its own rows and returns before any damage rows are touched.
            RefreshHealRows(displayedSpan);
            RankRows();
            UpdateHpCheck(OnSelectedTarget(shown));
            UpdateCompactOverlay(shown);
            return;
        }
        if (IsTakenMode && !_pvpOnly)
        {
            RefreshTakenRows(displayedSpan);
            RankRows();
            UpdateHpCheck(OnSelectedTarget(shown));
            UpdateCompactOverlay(shown);
            return;
        }
        // Who gets a row: everyone who dealt or received damage in the window, narrowed by scope.
        var history = (displayedSpan is { } historySpan ? _aggregator.Events.Where(e => !e.IsHeal && e.Timestamp >= historySpan.Item1 && e.Timestamp <= historySpan.Item2) : Enumerable.Empty<DamageEvent>())
            .Select(e => e.TargetObjectId);
        // Players who dealt shown damage, plus any player who was hit during the span, so a player
        // who only takes damage still gets a row.
        var sourceIds = damageBySource.Keys.Union(history).Where(IsPlayer).ToList();

        // Built from all damage rather than shown, so taken damage counts hits from any source
        // within the span, not only those on the selected target.
        var damageTaken = (displayedSpan is { } takenSpan ? damage.Where(e => e.Timestamp >= takenSpan.Item1 && e.Timestamp <= takenSpan.Item2) : Enumerable.Empty<DamageEvent>());
        var takenBySource = damageTaken.Where(e => !e.IsHeal).GroupBy(e => e.TargetObjectId)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
        if (_selectedClassFilter is not null)
        {
            var directory = (_source?.Entities as Aion2EntityDirectory);
            // A missing class normalizes with the "Player" fallback before it is compared with the
            // filter.
            sourceIds = sourceIds.Where(id => PlayerClassService.Normalize(directory?.ClassOf(id), "Player") == _selectedClassFilter).ToList();
        }
        // During group content the limit uses whichever is larger, the known party names or the
        // corps ids.
        var scopeCount = _groupContentSessionActive ? Math.Max(_groupNames.Count, _corpsIds.Count) : _groupNames.Count;
        var limit = EffectivePlayerLimit(_maxPlayersDisplayed, scopeCount, _scope == MeterScope.Group || _scope == MeterScope.Corps);
        // Scope filter first, then sort by damage with zero for damage-only-taken players, then
        // cap. Example: limit 2 with C=900, A=500, B=0 keeps C and A.
        sourceIds = sourceIds.Where(IsInScope).OrderByDescending(id => damageBySource.GetValueOrDefault(id)).Take(limit).ToList();
        // Rows that are no longer shown are removed.
        foreach (var staleId in _rowsByObjectId.Keys.Except(sourceIds).ToList())
        {
            // ToList snapshots the stale keys, because removing entries from the dictionary while
            // enumerating Except over its keys would throw.
            _rows.Remove(_rowsByObjectId[staleId]);
            _rowsByObjectId.Remove(staleId);
        }
        foreach (var sourceId in sourceIds)
        {
            // A row, once created, is reused; only its values refresh.
            if (!_rowsByObjectId.TryGetValue(sourceId, out var row))
            {
                row = new PlayerRow(sourceId);
                _rowsByObjectId[sourceId] = row;
                _rows.Add(row);
            }

            ApplyIdentity(row, sourceId);
            row.Damage = damageBySource.GetValueOrDefault(sourceId);
            // Falls back to BossFight.Dps when the fight table lacks this source but a target
            // exists; otherwise DPS stays null.
            row.Dps = fightDps.TryGetValue(sourceId, out var rowDps) ? rowDps : effectiveTargetId is { } fightTargetId ? BossFight.Dps(shown, fightTargetId, sourceId) : null;
            row.CurrentDps = instantDps.TryGetValue(sourceId, out var current) ? current : null;
            row.DamageTaken = takenBySource.GetValueOrDefault(sourceId);
            row.RoundDps = _roundDps;
            row.ShowShareBar = _showShareBars;
            row.ShowDamageTaken = _showDamageTaken;
            // An unknown faction or missing directory gives an empty string.
            row.Faction = ((_source?.Entities as Aion2EntityDirectory)?.FactionOf(sourceId)) ?? "";
        }

        // Must run after the row loop, because it only updates rows already in _rowsByObjectId.
        ApplyLifeAndPvpStats(sourceIds, displayedSpan, shown, directoryForTarget);

        RankRows();
        UpdateHpCheck(OnSelectedTarget(shown));
        UpdateCompactOverlay(shown);
    }

    /// <summary>
    /// Heals are skipped and rates are keyed by the attacking source.
    /// </summary>
    internal static Dictionary<int, double> CurrentDpsBySource(IReadOnlyList<DamageEvent> damage, DateTime now, TimeSpan window) =>
        CurrentRateBy(damage, now, window, hit => !hit.IsHeal, hit => hit.SourceObjectId);

    private static Dictionary<int, double> CurrentRateBy(IReadOnlyList<DamageEvent> events, DateTime now, TimeSpan window,
        Func<DamageEvent, bool> include, Func<DamageEvent, int> key)
    {
        // The 0.25-second floor avoids dividing by zero when the window is zero.
        var seconds = Math.Max(0.25, window.TotalSeconds);
        // Hits are accepted from now minus the window up to one second past now. With a 3-second
        // window, hits from 3 seconds before to 1 second after now count, and their sum is divided
        // by 3.
        var from = now - window;
        return events
            .Where(hit => include(hit) && hit.Amount > 0 && hit.Timestamp >= from && hit.Timestamp <= now.AddSeconds(1))
            .GroupBy(key)
            .ToDictionary(group => group.Key, group => group.Sum(hit => hit.Amount) / seconds);
    }

    private void ApplyLifeAndPvpStats(IReadOnlyList<int> sourceIds, (DateTime, DateTime)? span,
        IReadOnlyList<DamageEvent> shownDamage, Aion2EntityDirectory? directory)
    {
        var deathsById = new Dictionary<int, List<Death>>();
        // Targets of shown hits are included so that killing blows on players without a row still
        // credit kills to the attacker.
        var players = sourceIds.Concat(shownDamage.Select(e => e.TargetObjectId)).Where(IsPlayer).ToHashSet();
        var hitsByTarget = shownDamage.GroupBy(e => e.TargetObjectId).ToDictionary(group => group.Key, group => group.ToList());
        var biggestHitBySource = shownDamage.GroupBy(e => e.SourceObjectId).ToDictionary(group => group.Key, group => group.Max(e => e.Amount));
        // The span is extended by the killing-blow window so that a spiritstone used just after
        // the last hit still counts.
        var spiritstones = span is { } stoneSpan
            ? _consumables
                .Where(e => e.IsResurrectionSpiritstone && e.Timestamp >= stoneSpan.Item1 && e.Timestamp <= stoneSpan.Item2 + Deaths.BlowWindow)
                .GroupBy(e => e.ActorObjectId)
                .ToDictionary(group => group.Key, group => group.Count())
            : new Dictionary<int, int>();

        foreach (var id in players)
        {
            // Recorded history stats take precedence. The placeholder deaths carry no killing
            // blow, so they add to death counts but never to kills.
            if (_historyParticipantStats.TryGetValue(id, out var participant))
            {
                deathsById[id] = Enumerable.Range(0, participant.Deaths).Select(_ => new Death(DateTime.MinValue, id, null)).ToList();
                continue;
            }
            if (directory is null || span is not { } lifeSpan)
            {
                deathsById[id] = new List<Death>();
                continue;
            }
            // HP samples run past the span by the blow window so that a death right after the last
            // hit can be found.
            var hitPoints = directory.HitPoints.SamplesAround(id, lifeSpan.Item1, lifeSpan.Item2 + Deaths.BlowWindow)
                .Select(s => (s.At, s.Hp)).ToList();
            var hits = hitsByTarget.GetValueOrDefault(id) ?? new List<DamageEvent>();
            deathsById[id] = Deaths.Find(id, hitPoints, hits);
        }

        // Each death with a killing blow adds one kill to the blow's source.
        var kills = new Dictionary<int, int>();
        foreach (var deaths in deathsById.Values)
            foreach (var death in deaths)
                if (death.KillingBlow is { } blow)
                    kills[blow.SourceObjectId] = kills.GetValueOrDefault(blow.SourceObjectId) + 1;

        foreach (var sourceId in sourceIds)
        {
            // Row data exists only for ids kept by RefreshRows, so other ids are skipped.
            if (!_rowsByObjectId.TryGetValue(sourceId, out var row))
                continue;
            if (_historyParticipantStats.TryGetValue(sourceId, out var stats))
            {
                row.Deaths = stats.Deaths;
                row.Spiritstones = stats.Spiritstones;
                // The PvP summary text is filled only in PvP mode and cleared otherwise.
                row.PvpDisplay = _pvpOnly ? $"{stats.Kills} abates · {stats.Deaths} mortes · maior {PlayerRow.Compact(stats.BiggestPvpHit)}" : "";
            }
            else
            {
                row.Deaths = deathsById.GetValueOrDefault(sourceId)?.Count ?? 0;
                row.Spiritstones = spiritstones.GetValueOrDefault(sourceId);
                // The largest single shown hit by this source, or 0 if it has none.
                var biggestHit = biggestHitBySource.GetValueOrDefault(sourceId);
                row.PvpDisplay = _pvpOnly ? $"{kills.GetValueOrDefault(sourceId)} abates · {row.Deaths} mortes · maior {PlayerRow.Compact(biggestHit)}" : "";
            }
        }
    }

    private List<DamageEvent> ShownFightHits(IEnumerable<DamageEvent> damage, int targetId)
    {
        var directory = _source?.Entities as Aion2EntityDirectory;
        // Hits are limited to the selected run window and filtered through the boss, player and
        // decoy predicates.
        return BossFight.ShownHits(damage, targetId, _selectedRunWindowStart, _selectedRunWindowEnd,
            id => IsMobBossFilterTarget(id, directory),
            id => IsPlayer(id),
            id => ShouldExcludeCombatDecoyTarget(id, directory));
    }

    private IReadOnlyList<DamageEvent> OnSelectedTarget(IReadOnlyList<DamageEvent> shown)
    {
        // With no manual or automatic target, every shown hit passes.
        if ((_selectedTargetId ?? _automaticTargetId) is not { } id)
            return shown;
        return shown.Where(ev => ev.TargetObjectId == id).ToList();
    }

    /// <summary>
    /// Self scope needs the directory; without it no one is shown. All passes everyone. In other
    /// scopes PvP, a missing directory, or the local player always pass.
    /// </summary>
    private bool IsInScope(int sourceId)
    {
        if (_scope == MeterScope.All)
            return true;
        if (_scope == MeterScope.Self)
        {
            // Without an entity directory, Self scope hides everyone.
            if (_source?.Entities is not Aion2EntityDirectory selfDirectory)
                return false;
            return selfDirectory.IsLocalPlayer(sourceId) || selfDirectory.InferLocalPlayer() == sourceId;
        }
        // Group and Corps scopes let everyone through in PvP, when no directory exists, or for the
        // local player.
        if (_pvpOnly || _source?.Entities is not Aion2EntityDirectory directory
            || directory.IsLocalPlayer(sourceId) || directory.InferLocalPlayer() == sourceId)
            return true;

        var rosterKnown = RosterKnown(directory);
        // If no party roster is known yet, Group membership falls back to the computed corps ids.
        if (_scope == MeterScope.Group && !rosterKnown)
            return _corpsIds.Contains(sourceId);
        var groupContentCorps = _scope == MeterScope.Group && _groupContentSessionActive && _corpsIds.Contains(sourceId);
        // A corps id that the directory marks as a likely unresolved party member is kept in Group
        // scope.
        var unresolvedPartyMember = _scope == MeterScope.Group && _corpsIds.Contains(sourceId) && directory.IsLikelyUnresolvedPartyMember(sourceId);
        return IsGroupMember(sourceId, directory) || groupContentCorps || unresolvedPartyMember
            || (_scope == MeterScope.Corps && _corpsIds.Contains(sourceId));
    }

    private bool RosterKnown(Aion2EntityDirectory directory)
    {
        var own = directory.LocalCharacter?.Name;
        // True when any known party name differs from the local character's name. If that name is
        // null, any party name at all counts.
        return _groupNames.Any(n => n != own) || directory.PartyNames.Any(n => n != own);
    }
}
