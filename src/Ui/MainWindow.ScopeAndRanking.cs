using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using AionDPS.Aion2;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// The local player is checked by id and by inference before any name lookup, so they count
    /// even when their display name is not resolved yet.
    /// </summary>
    private bool IsGroupMember(int id, Aion2EntityDirectory directory)
    {
        if (directory.IsLocalPlayer(id) || directory.InferLocalPlayer() == id) return true;
        var name = ResolveDisplayName(id);
        return _groupNames.Contains(name) || directory.PartyNames.Contains(name) || name == directory.LocalCharacter?.Name;
    }

    /// <summary>
    /// In group scopes the limit never drops below the confirmed member count, so a full group is
    /// always shown even with a smaller configured limit; the result stays within 1..48. Example:
    /// configured 6, 8 confirmed members, group scope gives 8; the same inputs outside group scope
    /// give 6.
    /// </summary>
    internal static int EffectivePlayerLimit(int configuredLimit, int confirmedGroupMembers, bool groupScoped) =>
        groupScoped
            ? Math.Clamp(Math.Max(configuredLimit, confirmedGroupMembers), 1, 48)
            : Math.Clamp(configuredLimit, 1, 48);

    /// <summary>
    /// The wider group is every player who hit any target that a group member also hit in the shown
    /// events. Returns an empty set when the source has no Aion2 entity directory.
    /// </summary>
    private HashSet<int> ComputeCorps(IReadOnlyList<DamageEvent> shown)
    {
        var corps = new HashSet<int>();
        if ((_source?.Entities as Aion2EntityDirectory) is not { } directory) return corps;
        // Collect the targets first so that a player hitting a shared target counts no matter
        // where their events fall in the list.
        var corpsTargets = shown
            .Where(ev => IsGroupMember(ev.SourceObjectId, directory))
            .Select(ev => ev.TargetObjectId)
            .ToHashSet();
        foreach (var ev in shown)
            if (corpsTargets.Contains(ev.TargetObjectId) && IsPlayer(ev.SourceObjectId))
                corps.Add(ev.SourceObjectId);
        return corps;
    }

    private void SetScope(MeterScope scope)
    {
        // Choosing the current scope only refreshes the controls, with no settings write and no
        // row rebuild.
        if (scope == _scope)
        {
            UpdateScopeControls();
            return;
        }

        _scope = scope;
        // The settings are loaded fresh before saving so other stored values are kept.
        var settings = MeterSettings.Load();
        settings.ViewScope = scope.ToString();
        settings.Save();
        UpdateScopeControls();
        RefreshRows();
    }

    private void OnScopeMenuClicked(object sender, RoutedEventArgs e)
    {
        // Any sender other than the three named items falls back to the group scope.
        SetScope(sender == ScopeAllItem ? MeterScope.All
                 : sender == ScopeCorpsItem ? MeterScope.Corps
                 : sender == ScopeSelfItem ? MeterScope.Self
                 : MeterScope.Group);
    }

    private void OnOverlayScopeClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag } &&
            Enum.TryParse<MeterScope>(tag, out var scope))
        {
            SetScope(scope);
        }

        // The popup closes even when the tag doesn't parse as a scope.
        OverlayScopePopup.IsOpen = false;
        e.Handled = true;
    }

    private void OnOverlayScopeMenuClicked(object sender, MouseButtonEventArgs e)
    {
        OverlayScopePopup.IsOpen = !OverlayScopePopup.IsOpen;
        e.Handled = true;
    }

    private void OnOverlayHistoryClicked(object sender, MouseButtonEventArgs e)
    {
        if (_fightStore == null)
        {
            ShowUploadStatus("Histórico indisponível.");
            e.Handled = true;
            return;
        }
        // Reads 24 recent fights and keeps up to 8 recognized encounters, so the list may show
        // fewer than 8.
        OverlayHistoryRows.ItemsSource = _fightStore.Query(limit: 24)
            .Where(fight => fight.IsRecognizedEncounter)
            .Take(8).ToList();
        OverlayHistoryPopup.IsOpen = !OverlayHistoryPopup.IsOpen;
        e.Handled = true;
    }

    private void OnOverlayTargetModeClicked(object sender, MouseButtonEventArgs e)
    {
        SetOverlayTargetMode(TargetSelectionMode.BossTargets);
        e.Handled = true;
    }

    private void OnOverlayPvpClicked(object sender, MouseButtonEventArgs e)
    {
        // A manual choice turns automatic Abyss switching off; a change the automatic mode makes
        // itself leaves it on.
        if (!_applyingAbyssAutomaticMode) _abyssAutomaticModeEnabled = false;
        SetPlayerCombatOnly(true);
        CloseOverlaySkillBreakdown();
        UpdateOverlayTargetModeControls();
        UpdateAbyssPvpOverlay();
        e.Handled = true;
    }

    private void OnOverlayAllTargetsClicked(object sender, MouseButtonEventArgs e)
    {
        SetOverlayTargetMode(TargetSelectionMode.AllTargets);
        e.Handled = true;
    }

    private void OnOverlayTargetChoiceClicked(object sender, MouseButtonEventArgs e)
    {
        // Only boss and all-targets modes are taken from a tag; anything else is ignored and the
        // event is not marked handled.
        if (sender is not FrameworkElement { Tag: string tag } ||
            !Enum.TryParse<TargetSelectionMode>(tag, out var selected) ||
            (selected != TargetSelectionMode.BossTargets &&
             selected != TargetSelectionMode.AllTargets))
        {
            return;
        }

        SetOverlayTargetMode(selected);
        e.Handled = true;
    }

    private void SetOverlayTargetMode(TargetSelectionMode selected)
    {
        if (!_applyingAbyssAutomaticMode) _abyssAutomaticModeEnabled = false;
        // Choosing a target mode leaves PvP first, so the mode buttons and filters match before
        // the mode is stored.
        if (_pvpOnly)
        {
            _pvpOnly = false;
            PveModeButton.IsChecked = true;
            PvpModeButton.IsChecked = false;
            ApplyMobBossSearchFilter();
            UpdateDpsColumnHeader();
        }
        _targetSelectionMode = selected;
        // The target and time window that were picked belong to the old mode and are cleared.
        _selectedTargetId = null;
        _selectedRunWindowStart = null;
        _selectedRunWindowEnd = null;
        if (_mobBossAllItem != null) MobBossFilter.SelectedItem = _mobBossAllItem;

        var settings = MeterSettings.Load();
        settings.TargetSelection = _targetSelectionMode.ToString();
        settings.Save();
        UpdateOverlayTargetModeControls();
        OverlayTargetPopup.IsOpen = false;
        CloseOverlaySkillBreakdown();
        RefreshRows();
    }

    private void OnOverlayHistoryRowClicked(object sender, MouseButtonEventArgs e)
    {
        // The popup stays open when the fight can't be loaded.
        if (sender is FrameworkElement { DataContext: FightSummary fight } &&
            _fightStore?.Load(fight.Id) is { } detail)
        {
            OverlayHistoryPopup.IsOpen = false;
            CloseOverlaySkillBreakdown();
            EnterHistoryMode(detail);
        }
        e.Handled = true;
    }

    private void UpdateOverlayTargetModeControls()
    {
        // This can be called before the window is initialized, when the named elements may still
        // be null.
        if (!IsInitialized || OverlayTargetModeText == null) return;
        var pvp = _pvpOnly;
        var allTargets = !pvp && _targetSelectionMode == TargetSelectionMode.AllTargets;
        // Boss mode is also what's shown for any mode other than all targets when not in PvP.
        var bossTargets = !pvp && !allTargets;
        var active = Color.FromArgb(0x66, 0x3B, 0x29, 0x0B);
        OverlayTargetModeText.Text = "Chefe";
        OverlayTargetModeButton.Background = new SolidColorBrush(bossTargets ? active : MediaColors.Transparent);
        OverlayTargetModeText.Foreground = new SolidColorBrush(
            bossTargets ? Color.FromRgb(0xFF, 0x95, 0x00) : Color.FromRgb(0x8E, 0x96, 0xA3));
        OverlayAllTargetsButton.Background = new SolidColorBrush(allTargets ? active : MediaColors.Transparent);
        if (OverlayAllTargetsButton.Child is TextBlock targets)
        {
            targets.Foreground = new SolidColorBrush(
                allTargets ? Color.FromRgb(0xFF, 0x95, 0x00) : Color.FromRgb(0x8E, 0x96, 0xA3));
        }
        OverlayPvpButton.Background = new SolidColorBrush(pvp ? active : MediaColors.Transparent);
        OverlayPvpText.Foreground = new SolidColorBrush(
            pvp ? Color.FromRgb(0xFF, 0x95, 0x00) : Color.FromRgb(0x8E, 0x96, 0xA3));
    }

    private void UpdateScopeControls()
    {
        ScopeAllItem.IsChecked = _scope == MeterScope.All;
        ScopeGroupItem.IsChecked = _scope == MeterScope.Group;
        ScopeCorpsItem.IsChecked = _scope == MeterScope.Corps;
        ScopeSelfItem.IsChecked = _scope == MeterScope.Self;

        var currentText = "";
        Border[]? overlayButtons = [.. OverlayScopeSwitch.Children.OfType<Border>()];
        foreach (var button in overlayButtons)
        {
            var isCurrent = button.Tag as string == _scope.ToString();
            button.Background = isCurrent
                ? new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF))
                : new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            if (button.Child is TextBlock text)
            {
                text.SetResourceReference(TextBlock.ForegroundProperty,
                    isCurrent ? "Brush.OverlayText" : "Brush.TextSubtle");
                if (isCurrent) currentText = text.Text;
            }
        }
        // Shows the enum name when no overlay button matched or its text is blank.
        OverlayScopeCurrentText.Text = string.IsNullOrWhiteSpace(currentText) ? _scope.ToString() : currentText;
    }

    // Heals the target did to itself while it was fighting — folded into its
    // HP-loss cross-check.
    private IEnumerable<DamageEvent> OwnHeals(int targetId, DateTime start, DateTime end) =>
        _aggregator.Events.Where(ev => ev.IsHeal && ev.SourceObjectId == targetId && ev.TargetObjectId == targetId &&
            ev.Timestamp >= start && ev.Timestamp <= end);

    // The boss cross-check.
    private void UpdateHpCheck(IReadOnlyList<DamageEvent> targetHits)
    {
        HpCheckResult? result = null;
        // Runs only for a selected target in PvE that isn't a known player and has at least one
        // hit; otherwise the result is null and the line is hidden.
        if (!_pvpOnly && _selectedTargetId is int targetId && targetHits.Count > 0 &&
            _source?.Entities is Aion2EntityDirectory directory && !directory.IsKnownPlayer(targetId))
        {
            var from = targetHits.Min(h => h.Timestamp);
            var to = targetHits.Max(h => h.Timestamp);
            // Read the HP samples between the first and last hit.
            var samples = directory.HitPoints.SamplesAround(targetId, from, to)
                .Select(s => (s.At, s.Hp)).ToList();
            // The target's heals on itself go in alongside the hits so that health it regained
            // isn't counted as unrecorded damage.
            var hitsAndHeals = targetHits.Concat(OwnHeals(targetId, from, to)).ToList();
            // When no highest health value has been seen, 0 is passed.
            result = HpCheck.Evaluate(samples, hitsAndHeals, directory.HitPoints.HighestSeen(targetId) ?? 0);
        }

        // Saved before the visibility check so a null result also clears the last stored check.
        _lastHpCheck = result;
        if (result is null)
        {
            HpCheckText.Visibility = Visibility.Collapsed;
            return;
        }

        var loc = LocalizationManager.Instance;
        var pct = result.Ratio.ToString("P1", CultureInfo.CurrentCulture);
        // A total above full health counts as a warning even when the verdict is Ok.
        var warn = result.OverFullHealth || result.Verdict != HpCheckVerdict.Ok;
        HpCheckText.Text = result.OverFullHealth
            ? string.Format(loc["Main.HpCheck.OverFull"],
                result.RunTotal.ToString("N0"), result.Highest.ToString("N0"))
            : result.Verdict switch
            {
                HpCheckVerdict.Undercount => string.Format(loc["Main.HpCheck.Missing"], pct, result.Lost.ToString("N0")),
                HpCheckVerdict.Overcount => string.Format(loc["Main.HpCheck.Excess"], pct, result.Lost.ToString("N0")),
                _ => string.Format(loc["Main.HpCheck.Match"], pct, result.Lost.ToString("N0"))
            };
        HpCheckText.SetResourceReference(TextBlock.ForegroundProperty,
            warn ? "Brush.Warning" : "Brush.TextMuted");
        HpCheckText.FontWeight = warn ? FontWeights.Bold : FontWeights.Normal;
        HpCheckText.Visibility = Visibility.Visible;
    }

    private void RankRows()
    {
        // Shares are taken against the sum of all rows, not only the top five compact rows.
        var total = _rows.Sum(r => r.Damage);
        var rank = 0;
        foreach (var row in _rows.OrderByDescending(r => r.Damage))
        {
            row.Rank = ++rank;
            var percent = DamageSharePercent(row.Damage, total);
            row.SharePercent = percent;
            row.FillPercent = percent;
        }
        RefreshCompactRows();
    }

    /// <summary>
    /// Returns 0 when the total is zero or negative, and keeps the result within 0..100 so a
    /// negative damage value can't produce a negative bar. Example: 250 of 1000 gives 25.
    /// </summary>
    internal static double DamageSharePercent(long damage, long total) =>
        total <= 0 ? 0 : Math.Clamp(100.0 * Math.Max(0, damage) / total, 0, 100);

    private void RefreshCompactRows()
    {
        var topFive = _rows.OrderByDescending(row => row.Damage).Take(CompactOverlayTopCount).ToList();
        // Leave the collection alone when the top five hasn't changed, so bound views don't
        // rebuild on every refresh.
        if (_compactRows.SequenceEqual(topFive)) return;
        _compactRows.Clear();
        foreach (var row in topFive) _compactRows.Add(row);
    }

    private void RefreshHealRows((DateTime Start, DateTime End)? span)
    {
        var directory = _source?.Entities as Aion2EntityDirectory;
        // Heals landing on summons are left out, so only heals on non-summon targets count toward
        // a healer's total.
        var hits = _aggregator.Events
            .Where(ev => ev.IsHeal && IsPlayer(ev.SourceObjectId)
                && directory?.SummonOwnerOf(ev.TargetObjectId) is null
                && (span is not ({ } start, { } end) || (ev.Timestamp >= start && ev.Timestamp <= end)))
            .ToList();
        // With a span of zero or negative length this is null, and each healer's rate then falls
        // back to the time between their own first and last heal.
        var seconds = span is ({ } first, { } last) && last > first ? (last - first).TotalSeconds : (double?)null;
        var bySource = hits.GroupBy(ev => ev.SourceObjectId).ToDictionary(group => group.Key, group => group.ToList());
        var healingBySource = bySource.ToDictionary(pair => pair.Key, pair => pair.Value.Sum(ev => ev.Amount));
        var currentRate = CurrentRateBy(hits, DateTime.Now, TimeSpan.FromSeconds(3), hit => hit.IsHeal, hit => hit.SourceObjectId);
        var activeIds = bySource.Keys.ToList();
        if (_selectedClassFilter is { } selectedClass)
            activeIds = activeIds.Where(id => ResolveClassName(id) == selectedClass).ToList();
        // Scope and class filters run before ranking and trimming, so the player limit counts only
        // players that can be shown.
        activeIds = activeIds.Where(IsInScope).OrderByDescending(id => healingBySource[id])
            .Take(_maxPlayersDisplayed).ToList();
        // Rows for players who dropped out of the list are removed from both the list and the id
        // map, keeping the two in step.
        foreach (var stale in _rowsByObjectId.Keys.Except(activeIds).ToList())
        {
            _rows.Remove(_rowsByObjectId[stale]);
            _rowsByObjectId.Remove(stale);
        }
        foreach (var objectId in activeIds)
        {
            if (!_rowsByObjectId.TryGetValue(objectId, out var row)) _rows.Add(row = _rowsByObjectId[objectId] = new PlayerRow(objectId));
            ApplyIdentity(row, objectId);
            var sourceHits = bySource[objectId];
            // Healing totals go into the Damage field so that ranking and share bars work the same
            // way in heal view.
            row.Damage = healingBySource[objectId];
            var dpsSeconds = seconds ?? (sourceHits.Max(ev => ev.Timestamp) - sourceHits.Min(ev => ev.Timestamp)).TotalSeconds;
            // A single heal, or heals that share one timestamp, give zero seconds, so the rate is
            // left null instead of dividing by zero.
            row.Dps = dpsSeconds > 0 ? row.Damage / dpsSeconds : null;
            row.CurrentDps = currentRate.TryGetValue(objectId, out var current) ? current : null;
            row.DamageTaken = 0; row.Deaths = 0; row.ShowShareBar = _showShareBars; row.ShowDamageTaken = false;
            row.RoundDps = _roundDps;
            row.Faction = directory?.FactionOf(objectId) ?? "";
        }
    }

    // Hostile hits a player took.
    private List<DamageEvent> HostileHitsTaken((DateTime Start, DateTime End)? span) =>
        _aggregator.Events
            .Where(ev => !ev.IsHeal && IsPlayer(ev.TargetObjectId) && !IsPlayer(ev.SourceObjectId)
                && (span is not ({ } start, { } end) || (ev.Timestamp >= start && ev.Timestamp <= end)))
            .ToList();
}
