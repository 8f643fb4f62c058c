using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat;
using Microsoft.Win32;

namespace AionDPS.Ui;

public partial class MainWindow
{
    void UpdateCompactOverlayCombatPresentation()
    {
        var completionNoticeActive = IsContentCompletionNoticeActive;
        var lastCombatActivity = _lastCompactOverlayCombatActivity;
        // Abyss activity can be newer than the group-filtered activity because it also counts hits
        // on unresolved party members; the later of the two keeps the overlay awake.
        if (_abyssPvpSnapshot.Active && _lastAbyssCombatActivity is { } abyssActivity
            && (lastCombatActivity is not { } currentActivity
                || abyssActivity > currentActivity))
        {
            lastCombatActivity = abyssActivity;
        }
        var combatActive = IsCompactOverlayCombatActive(
            DateTime.Now, lastCombatActivity, _groupContentSessionActive,
            _groupLobbyWaiting, CompactOverlayCombatIdle, completionNoticeActive);

        // Any change in combat state discards the manual collapse choice and re-applies the
        // default, so a user's toggle lasts only until the next transition.
        if (!_overlayCombatPresentationInitialized || combatActive != _overlayCombatActive)
        {
            _overlayCombatPresentationInitialized = true;
            _overlayCombatActive = combatActive;
            _compactOverlayManualCollapsed = null;
            SetCompactOverlayCollapsed(!_abyssPvpSnapshot.Active && !combatActive);
        }

        var collapsed = ResolveCompactOverlayCollapsed(
            _abyssPvpSnapshot.Active, combatActive, _groupLobbyWaiting,
            _compactOverlayManualCollapsed, completionNoticeActive);
        if (collapsed != _compactOverlayCollapsed)
            SetCompactOverlayCollapsed(collapsed);

        OverlayIdleHint.Visibility = collapsed && !combatActive ? Visibility.Visible : Visibility.Collapsed;
        // Idle but expanded in abyss PvP is still dimmed, so the panel stays readable without
        // looking live.
        var expandedPvp = _abyssPvpSnapshot.Active && !combatActive && _compactOverlayManualCollapsed is null;
        var overlayVisible = combatActive || !collapsed && !expandedPvp
            ? 1.0 : CompactOverlayIdleOpacity;
        var opacityChange = Math.Abs(CompactOverlayPanel.Opacity - overlayVisible);
        // Skips tiny differences so repeated refreshes do not restart the animation every tick.
        if (opacityChange > 0.01)
        {
            // Fading in is quicker (150 ms, ease out) than fading out (260 ms, ease in).
            var animation = new System.Windows.Media.Animation.DoubleAnimation(
                overlayVisible, TimeSpan.FromMilliseconds(combatActive ? 150 : 260))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = combatActive
                        ? System.Windows.Media.Animation.EasingMode.EaseOut
                        : System.Windows.Media.Animation.EasingMode.EaseIn,
                },
            };
            CompactOverlayPanel.BeginAnimation(OpacityProperty, animation);
        }
    }

    void ApplyCompactOverlayBackground(double opacity) =>
        CompactOverlayPanel.Background = (Brush)OverlayVisualStyle.ActiveBackground(opacity);

    void OnOverlayCloseClicked(object sender, MouseButtonEventArgs e)
    {
        _dpsOverlayDismissed = true; SaveDpsOverlayOpenPreference(false);
        Hide(); UpdateResurrectionStoneOverlay(); UpdateOverlayControlBarState(); e.Handled = true;
    }

    void UpdateCompactOverlay(IReadOnlyList<DamageEvent> shownHits)
    {
        if (!_compactOverlay) return;
        UpdateOverlayTargetModeControls();
        UpdateAbyssPvpOverlay();
        _overlayLastShownHits = shownHits.ToArray();
        UpdateAutomaticOverlaySkillMode();
        RefreshOverlaySkillBreakdown();

        // Only hits involving group or corps members count as activity, so nearby strangers
        // fighting do not keep the overlay expanded; without an entity directory there is no
        // activity at all.
        _lastCompactOverlayCombatActivity = _source?.Entities is Aion2EntityDirectory activityDirectory
            ? LatestRelevantCombatDamage(shownHits, shownHits
                .SelectMany(ev => new[] { ev.SourceObjectId, ev.TargetObjectId })
                .Where(id => IsGroupMember(id, activityDirectory) || _corpsIds.Contains(id))
                .ToHashSet())
            : null;

        var effectiveTargetId = _selectedTargetId ?? _automaticTargetId;
        var openWorldActiveTime = UsesOpenWorldActiveTime(effectiveTargetId);

        // Header: alvo inferido (chama do alvo filtrado)
        OverlayTargetText.Text = _pvpOnly
            ? "PvP"
            : effectiveTargetId is { } t
                ? ResolveLocalizedTargetName(t)
                : LocalizationManager.Instance["Main.FilterAllTargets"];

        // Boss de conteúdo instanciado (para conteúdos de abismo)
        var targetBoss = effectiveTargetId is { } te ? BossInfoOf(te) : null;
        OverlayInstanceText.Text = targetBoss is null
            ? ""
            : targetBoss.ContentTypeDisplay.ToUpperInvariant() + " · " + targetBoss.Instance;
        OverlayInstanceText.Visibility = Visibility.Collapsed;

        // Caption dos contadores segue o modo do painel (painel guarda o estado)
        OverlayModeText.Text = IsHealMode ? "Cura realizada" : IsTakenMode ? "Dano recebido" : "Dano causado";
        OverlayRateHeader.Text = IsHealMode ? "HPS MÉD." : IsTakenMode ? "DTPS MÉD." : "DPS MÉD.";
        OverlaySessionLabel.Text = _historyMode ? "Histórico" : "Meu DPS";

        // Status: paused = orange, real time = lime
        var hasLiveData = _source is Aion2PacketCombatSource capture && capture.ServerFingerprint is not null;
        OverlayStateDot.Fill = _historyMode ? Brushes.Goldenrod
            : _paused ? Brushes.Orange : hasLiveData ? Brushes.LimeGreen : Brushes.Gray;

        // Denominador de tempo coerente com o ranking por modo.
        var countedPlayers = shownHits.Select(h => h.SourceObjectId)
            .Where(IsPlayer)
            .Where(IsInScope)
            .ToHashSet();
        // Open-world time counts only active stretches of the counted players, split by
        // OpenWorldActiveGap; otherwise it is first-to-last hit wall clock, e.g. hits at 10:00:05
        // and 10:01:20 give 1:15.
        var elapsed = shownHits.Count == 0
            ? TimeSpan.Zero
            : openWorldActiveTime
                ? DpsCalculator.ActiveDuration(shownHits, countedPlayers, OpenWorldActiveGap)
                : shownHits.Max(h => h.Timestamp) - shownHits.Min(h => h.Timestamp);
        OverlayTimeText.Text = shownHits.Count > 0 ? elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss") : "";
        OverlayTotalPanel.Visibility = Visibility.Collapsed;

        long totalAmount;
        double total;
        if (!IsHealMode && !IsTakenMode)
        {
            // Damage total counts only in-scope player sources, matching the players whose rates
            // are summed below.
            totalAmount = shownHits.Where(h => countedPlayers.Contains(h.SourceObjectId)).Sum(h => h.Amount);
            var rates = effectiveTargetId is { } selected
                ? DpsCalculator.SharedTargetWindowDpsBySource(shownHits, selected)
                : openWorldActiveTime
                    ? DpsCalculator.AllDpsActiveOnlyBySource(shownHits, OpenWorldActiveGap)
                    : DpsCalculator.AllDpsWallClockBySource(shownHits);
            // Sources with no rate, or a null one, add zero.
            total = countedPlayers.Sum(sourceId => rates.GetValueOrDefault(sourceId, null) ?? 0);
        }
        else
        {
            // Heal and taken modes use the already ranked rows instead of recomputing from hits.
            totalAmount = _rows.Sum(r => r.Damage);
            total = _rows.Where(r => r.Dps.HasValue).Sum(r => r.Dps!.Value);
        }

        var current = _rows.Where(row => row.CurrentDps.HasValue).Sum(row => row.CurrentDps!.Value);
        var unit = IsHealMode ? " HPS" : IsTakenMode ? " DTPS" : " DPS";
        OverlayCurrentRateText.Text = current > 0 ? PlayerRow.Compact((long)Math.Round(current)) + "/s" : "0/s";
        OverlayAverageRateText.Text = total > 0 ? PlayerRow.Compact((long)Math.Round(total)) + "/s" : "—";
        OverlayDamageTotalText.Text = PlayerRow.Compact(totalAmount);
        OverlayDeathsText.Text = _rows.Sum(r => r.Deaths).ToString(CultureInfo.CurrentCulture);
        OverlayTotalText.Text = PlayerRow.Compact((long)Math.Round(total)) + unit
            + "  ·  " + PlayerRow.Compact(totalAmount);
        UpdateOverlayBossHp(shownHits);
        UpdateCompactOverlayCombatPresentation();
    }

    // Automatic clock: open world only/ no PvP or 1v1 selection
    bool UsesOpenWorldActiveTime(int? effectiveTargetId) => !_pvpOnly && effectiveTargetId is null
        && !_abyssPvpSnapshot.Active && !_groupContentSessionActive;

    void UpdateAbyssPvpSession(
        IReadOnlyList<DamageEvent> damage, IReadOnlyList<Combat.Sources.KillEvent> deaths)
    {
        ContentCounterState counters;
        lock (_contentCounterSync)
        {
            // Work on a clone under the lock so decoder updates from the capture side cannot
            // change counters while this method reads them.
            counters = _contentCounterDisplayState.Clone();
            counters.ApplyKnownFrom(_contentCounterDecoder.State);
        }
        var decodedActive = counters.AbyssActive;
        var active = ResolveAbyssActive(decodedActive, GetLiveMapId());
        var wasActive = _abyssPvpSnapshot.Active;
        var directory = _source?.Entities as Aion2EntityDirectory;
        var localPlayerId = directory?.LocalPlayerId is >= 0 and var playerId ? (int?)playerId : null;

        // Abyss zone PvP
        if (active && !wasActive)
        {
            _abyssModeBeforePvp = _pvpOnly;
            _abyssTargetModeBefore = _targetSelectionMode;
            _abyssAutomaticModeEnabled = true;
            _abyssCombatKind = AbyssCombatKind.Pvp;
            _abyssObservedPlayerIds.Clear();
            ClearDamageData();
            ApplyAbyssAutomaticMode(AbyssCombatKind.Pvp);
        }
        bool IsPlayerCandidate(int id) => directory?.IsKnownPlayer(id) == true || IsPlayer(id);

        var abyssGroupSide = new HashSet<int>();
        if (active && directory is not null)
        {
            // The own side includes likely unresolved party members, since their names may not be
            // known yet when abyss fights start.
            abyssGroupSide = damage.SelectMany(hit => new[] { hit.SourceObjectId, hit.TargetObjectId })
                .Where(id => id == localPlayerId || IsGroupMember(id, directory) || _corpsIds.Contains(id)
                    || directory.IsLikelyUnresolvedPartyMember(id))
                .ToHashSet();
            if (localPlayerId is { } ownId) abyssGroupSide.Add(ownId);
            var kind = ClassifyAbyssCombat(damage, abyssGroupSide, IsPlayerCandidate);
            // None never replaces a known kind, so quiet periods keep the last mode instead of
            // flapping.
            if (kind != AbyssCombatKind.None && kind != _abyssCombatKind)
            {
                _abyssCombatKind = kind;
                ApplyAbyssAutomaticMode(kind);
            }
            foreach (var id in damage.SelectMany(hit => new[] { hit.SourceObjectId, hit.TargetObjectId })
                .Where(IsPlayerCandidate)) _abyssObservedPlayerIds.Add(id);
        }
        // Decoded deaths are kept as they are; inferred ones only fill gaps.
        var activeDeaths = directory is null ? deaths :
            MergeAbyssPlayerDeaths(deaths, InferAbyssPlayerDeaths(directory, damage, IsPlayerCandidate));
        _abyssPvpSnapshot = _abyssPvpSession.Update(
            active, counters.AbyssPoints, counters.DailyAbyssPointsEarned,
            localPlayerId, damage, activeDeaths, DateTime.UtcNow, IsPlayerCandidate);
        // Activity only ever moves forward; an older batch cannot pull the idle timer back.
        if (active && directory is not null
            && LatestAbyssModeActivity(damage, abyssGroupSide, IsPlayerCandidate, _abyssCombatKind)
                is { } abyssActivity
            && (_lastAbyssCombatActivity is null || abyssActivity > _lastAbyssCombatActivity))
        {
            _lastAbyssCombatActivity = abyssActivity;
        }
        if (active && !wasActive)
        {
            CloseOverlaySkillBreakdown();
            _overlaySoloContext = false;
        }
        else if (!active && wasActive)
        {
            // Leaving the abyss drops abyss activity and restores the earlier modes before
            // clearing data, so the next session starts from the user's own settings.
            _lastAbyssCombatActivity = null;
            CloseOverlaySkillBreakdown();
            _overlaySoloContext = false;
            RestoreModeAfterAbyss();
            _abyssObservedPlayerIds.Clear();
            _abyssCombatKind = AbyssCombatKind.None;
            ClearDamageData();
        }
        UpdateAbyssPvpOverlay();
    }

    internal static DateTime? LatestAbyssModeActivity(
        IReadOnlyList<DamageEvent> damage, IReadOnlySet<int> ownSideIds,
        Func<int, bool> isPlayer, AbyssCombatKind kind) => kind == AbyssCombatKind.None ? null : damage
            .Where(hit => !hit.IsHeal && hit.Amount > 0
                && (ownSideIds.Contains(hit.SourceObjectId) || ownSideIds.Contains(hit.TargetObjectId)))
            .Where(hit =>
            {
                var sourcePlayer = isPlayer(hit.SourceObjectId);
                var targetPlayer = isPlayer(hit.TargetObjectId);
                return kind == AbyssCombatKind.Pvp
                    ? sourcePlayer && targetPlayer && hit.SourceObjectId != hit.TargetObjectId
                    : sourcePlayer != targetPlayer;
            })
            .Select(hit => (DateTime?)hit.Timestamp)
            .Max();

    void ApplyAbyssAutomaticMode(AbyssCombatKind kind)
    {
        // The flag set while modes change lets other handlers tell automatic switches apart from
        // user actions; finally always clears it.
        if (!_abyssAutomaticModeEnabled || kind == AbyssCombatKind.None) return;
        _applyingAbyssAutomaticMode = true;
        try
        {
            CloseOverlaySkillBreakdown();
            var wantsPvpOnly = kind == AbyssCombatKind.Pvp;
            if (_pvpOnly != wantsPvpOnly) SetPlayerCombatOnly(wantsPvpOnly);
            // Mob mode forces all targets and clears any target or run window, because a single
            // selected target would hide mob damage.
            if (!wantsPvpOnly && _targetSelectionMode != TargetSelectionMode.AllTargets)
            {
                _targetSelectionMode = TargetSelectionMode.AllTargets;
                _selectedTargetId = null;
                _automaticTargetId = null;
                _selectedRunWindowStart = null;
                _selectedRunWindowEnd = null;
                MobBossFilter.SelectedItem = _mobBossAllItem;
                UpdateOverlayTargetModeControls();
                UpdateDpsColumnHeader();
                RefreshRows();
            }
        }
        finally { _applyingAbyssAutomaticMode = false; }
    }

    void RestoreModeAfterAbyss()
    {
        if (!_abyssAutomaticModeEnabled) return;
        _applyingAbyssAutomaticMode = true;
        try
        {
            if (_pvpOnly != _abyssModeBeforePvp) SetPlayerCombatOnly(_abyssModeBeforePvp);
            // Target mode is restored only when PvP-only was off before, since PvP-only mode does
            // not use it.
            if (!_abyssModeBeforePvp && _targetSelectionMode != _abyssTargetModeBefore)
            {
                _targetSelectionMode = _abyssTargetModeBefore;
                UpdateOverlayTargetModeControls();
                UpdateDpsColumnHeader();
            }
        }
        finally
        {
            _applyingAbyssAutomaticMode = false;
            // Restore runs once per abyss session; a second call does nothing until entering again
            // re-enables it.
            _abyssAutomaticModeEnabled = false;
        }
    }

    IReadOnlyList<Combat.Sources.KillEvent> InferAbyssPlayerDeaths(
        Aion2EntityDirectory directory, IReadOnlyList<DamageEvent> currentDamage, Func<int, bool> isPlayer)
    {
        if (_abyssObservedPlayerIds.Count == 0) return [];
        var retained = _aggregator.Events.Concat(currentDamage).Where(hit => !hit.IsHeal).ToList();
        if (retained.Count == 0) return [];
        var firstDamage = retained.Min(hit => hit.Timestamp);
        // The HP window reaches back one BlowWindow before the first retained hit, so a killing
        // blow right at the start still has samples; it ends one second past now to catch the
        // latest sample.
        var from = firstDamage - Deaths.BlowWindow;
        var to = DateTime.Now.AddSeconds(1);
        var events = new List<Combat.Sources.KillEvent>();
        foreach (var victimId in _abyssObservedPlayerIds)
        {
            var hpSamples = directory.HitPoints.SamplesAround(victimId, from, to)
                .Select(sample => (sample.At, sample.Hp)).ToList();
            if (hpSamples.Count == 0) continue;
            // Only hits from other players count as killing blows; deaths without such a blow are
            // not reported.
            var attacks = retained.Where(hit => hit.TargetObjectId == victimId
                && hit.SourceObjectId != victimId && isPlayer(hit.SourceObjectId)).ToList();
            foreach (var death in Deaths.Find(victimId, hpSamples, attacks))
                if (death.KillingBlow is { } killingBlow)
                    events.Add(new Combat.Sources.KillEvent(death.At, killingBlow.SourceObjectId, victimId, true));
        }
        return events;
    }

    static IReadOnlyList<Combat.Sources.KillEvent> MergeAbyssPlayerDeaths(
        IReadOnlyList<Combat.Sources.KillEvent> decoded, IReadOnlyList<Combat.Sources.KillEvent> inferred)
    {
        var merged = decoded.ToList();
        foreach (var candidate in inferred)
            if (!merged.Any(existing => existing.VictimObjectId == candidate.VictimObjectId
                && Math.Abs((existing.Timestamp - candidate.Timestamp).TotalSeconds) <= 1))
                merged.Add(candidate);
        return merged;
    }

    void ObserveLiveMap(uint? mapId, DateTime observedAt)
    {
        // Ignores missing, zero and implausibly large map ids above 1,000,000.
        if (mapId is null or <= 0 or > 1_000_000) return;
        var observedUtc = observedAt.ToUniversalTime();
        lock (_liveMapSync)
        {
            // Older observations arriving late never overwrite a newer map id.
            if (_liveMapObservedAtUtc is not null && observedUtc < _liveMapObservedAtUtc.Value) return;
            _liveMapId = mapId;
            _liveMapObservedAtUtc = observedUtc;
        }
    }

    // Read by UI thread; live map packets are stored on the source notification callback
    uint? GetLiveMapId() { lock (_liveMapSync) return _liveMapId; }
    void ResetLiveMapSignal()
    { lock (_liveMapSync) { _liveMapId = null; _liveMapObservedAtUtc = null; } }
}
