/*
 * Builds the damage-taken rows and the mob/boss target picker of the main meter window, and turns
 * a chosen target into an encounter upload. RefreshTakenRows groups hostile hits by victim, then
 * filters, ranks and syncs reusable PlayerRow objects in _rows and _rowsByObjectId, recording
 * deaths per id. RefreshMobBossFilterItems adds newly seen player or boss targets to
 * _mobBossEntries. ApplyMobBossSearchFilter then splits each entry into runs via MobBossRowsFor
 * and rebuilds the combo box, restoring the previous selection and search focus. Picking an item
 * stores the target id and run window in fields that the PvP toggle clears and
 * BuildEncounterUploadCore reads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Combat;
using AionDPS.Upload;
using Drawing = System.Drawing;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    private void RefreshTakenRows((DateTime, DateTime)? span)
    {
        var entities = _source?.Entities as Aion2EntityDirectory;
        var hits = HostileHitsTaken(span);
        // The window length counts only when the span has positive width; for example 10:00:00 to
        // 10:00:30 gives 30. Otherwise it stays null and each row falls back to its own
        // first-to-last hit duration.
        double? windowSeconds = span is { } window && window.Item2 > window.Item1
            ? (window.Item2 - window.Item1).TotalSeconds
            : null;

        var hitsByTarget = hits
            .GroupBy(ev => ev.TargetObjectId)
            .ToDictionary(group => group.Key, group => group.ToList());
        var damageByTarget = hitsByTarget.ToDictionary(pair => pair.Key, pair => pair.Value.Sum(ev => ev.Amount));
        // Current rate uses a trailing 3-second window ending now, skips heals and is keyed by the
        // victim, so it matches the grouping above.
        var currentRates = CurrentRateBy(hits, DateTime.Now, TimeSpan.FromSeconds(3), hit => !hit.IsHeal, hit => hit.TargetObjectId);

        var visible = hitsByTarget.Keys.ToList();
        var classFilter = _selectedClassFilter;
        // ResolveClassName yields "?" for unknown classes, so unresolved players drop out under
        // any real class filter.
        if (classFilter is not null)
            visible = visible.Where(id => ResolveClassName(id) == classFilter).ToList();
        // Ranking comes before Take, so the _maxPlayersDisplayed cap keeps the targets that took
        // the most damage.
        visible = visible
            .Where(IsInScope)
            .OrderByDescending(id => damageByTarget[id])
            .Take(_maxPlayersDisplayed)
            .ToList();

        // The ToList snapshot is required because the loop removes keys from the same dictionary
        // that Except is reading.
        foreach (var staleId in _rowsByObjectId.Keys.Except(visible).ToList())
        {
            _rows.Remove(_rowsByObjectId[staleId]);
            _rowsByObjectId.Remove(staleId);
        }

        // Deaths are rebuilt from scratch, and only for visible ids, on every refresh.
        _deathsById.Clear();
        _takenSpan = span;

        foreach (var id in visible)
        {
            // Existing rows are reused so the bound collection keeps the same objects; only new
            // ids get a row appended.
            if (!_rowsByObjectId.TryGetValue(id, out var row))
            {
                row = new PlayerRow(id);
                _rowsByObjectId[id] = row;
                _rows.Add(row);
            }

            ApplyIdentity(row, id);
            var targetHits = hitsByTarget[id];
            row.Damage = damageByTarget[id];
            // In the fallback, a target with a single hit gets a max-minus-min of 0 seconds, so
            // Dps becomes null rather than dividing by zero.
            var seconds = windowSeconds
                ?? (targetHits.Max(ev => ev.Timestamp) - targetHits.Min(ev => ev.Timestamp)).TotalSeconds;
            row.Dps = seconds > 0 ? row.Damage / seconds : null;
            row.CurrentDps = currentRates.TryGetValue(id, out var current) ? current : null;

            var hpSamples = new List<(DateTime, long)>();
            // HP samples are fetched only with a span and an Aion2EntityDirectory. The end is
            // extended by Deaths.BlowWindow so that samples just past the window are also passed
            // to Deaths.Find.
            if (entities is not null && span is { } hpWindow)
            {
                foreach (var sample in entities.HitPoints.SamplesAround(id, hpWindow.Item1, hpWindow.Item2 + Deaths.BlowWindow))
                    hpSamples.Add((sample.At, sample.Hp));
            }

            var deaths = Deaths.Find(id, hpSamples, targetHits);
            _deathsById[id] = deaths;
            row.Deaths = deaths.Count;
            // In this view Damage already holds the amount taken, so the separate taken column is
            // zeroed and hidden.
            row.DamageTaken = 0;
            row.ShowShareBar = _showShareBars;
            row.ShowDamageTaken = false;
            row.RoundDps = _roundDps;
            row.Faction = entities?.FactionOf(id) ?? "";
        }
    }

    /// <summary>
    /// The identity cache is checked first, and the entity directory is consulted only on a miss.
    /// </summary>
    private bool IsPlayer(int id)
    {
        if (_playerIdentities.ContainsKey(id))
            return true;
        return _source?.Entities is Aion2EntityDirectory entities
            && (entities.IsKnownPlayer(id) || entities.HasName(id));
    }

    /// <summary>
    /// IsSelf needs both the pin option and a match with the local player id. A cached identity
    /// wins and zeroes item level and combat power. Otherwise the directory's combat stats are
    /// used, or zeros when none exist.
    /// </summary>
    private void ApplyIdentity(PlayerRow row, int sourceId)
    {
        var isOwnCharacter = (_source?.Entities as Aion2EntityDirectory)?.LocalPlayerId == sourceId;
        row.IsOwnCharacter = isOwnCharacter;
        row.IsSelf = _pinSelfToTop && isOwnCharacter;

        if (_playerIdentities.TryGetValue(sourceId, out var identity))
        {
            row.Name = identity.Name;
            row.ClassName = identity.Class;
            row.Level = identity.Level;
            row.ItemLevel = 0;
            row.CombatPower = 0;
            return;
        }

        row.Name = ResolveDisplayName(sourceId);
        row.ClassName = ResolveClassName(sourceId);
        var stats = (_source?.Entities as Aion2EntityDirectory)?.CombatStatsOf(sourceId);
        if (stats is not null)
        {
            row.ItemLevel = stats.ItemLevel;
            row.CombatPower = stats.CombatPower;
            return;
        }

        row.ItemLevel = 0;
        row.CombatPower = 0;
    }

    private string ResolveClassName(int sourceId) =>
        (_source?.Entities as Aion2EntityDirectory)?.ClassOf(sourceId) ?? "?";

    private void RefreshMobBossFilterItems()
    {
        // The known set is built once per call. Entries added in the loop are not added to it, but
        // Distinct already keeps a target from being seen twice.
        var known = _mobBossEntries.Select(entry => entry.TargetId).ToHashSet();
        var added = false;
        var targetIds = _aggregator.Events
            .Where(ev => !ev.IsHeal)
            .Select(ev => ev.TargetObjectId)
            .Distinct();

        foreach (var targetId in targetIds)
        {
            var isPlayer = IsPlayer(targetId);
            if (known.Contains(targetId))
                continue;

            // A stored target name takes precedence over the resolved display name, and that name
            // is also what the boss check uses.
            var name = _targetNames.TryGetValue(targetId, out var targetName)
                ? targetName
                : ResolveDisplayName(targetId);
            // Targets that are neither players nor known bosses are not stored, so they are
            // checked again on every refresh.
            if (isPlayer || IsKnownBoss(name, targetId))
            {
                _mobBossEntries.Add((targetId, name));
                added = true;
            }
        }

        // The rebuild also runs when an earlier rebuild failed, even if nothing new was added.
        if (added || _mobBossFilterNeedsRebuild)
        {
            ApplyMobBossSearchFilter();
            RefreshUploadAvailability();
        }
    }

    /// <summary>
    /// All three upload controls are collapsed on every call.
    /// </summary>
    private void RefreshUploadAvailability()
    {
        UploadBossMenuItem.Visibility = Visibility.Collapsed;
        UploadRunMenuItem.Visibility = Visibility.Collapsed;
        UploadBossButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hits on one target are split into runs wherever the gap to the previous hit exceeds
    /// RunClusterGapSeconds. For example, with a limit of 30, hits at 0 s, 10 s and 100 s give
    /// "Name #1" with the first two and "Name #2" with the last.
    /// </summary>
    private IEnumerable<(MobBossTag Tag, string Name, long Amount)> MobBossRowsFor(int targetId, string name)
    {
        var hits = _aggregator.Events
            .Where(ev => !ev.IsHeal && ev.TargetObjectId == targetId)
            .OrderBy(ev => ev.Timestamp)
            .ToList();
        // A target with no hits still yields one zero-amount row with no window, so its entry
        // stays listed.
        if (hits.Count == 0)
        {
            yield return (new MobBossTag(targetId, null, null), name, 0L);
            yield break;
        }

        var clusters = new List<List<DamageEvent>>();
        foreach (var hit in hits)
        {
            // The gap is measured from the last hit of the current run, not from its first, so a
            // steady chain of hits never splits.
            if (clusters.Count > 0
                && (hit.Timestamp - clusters[^1][^1].Timestamp).TotalSeconds <= RunClusterGapSeconds)
            {
                clusters[^1].Add(hit);
                continue;
            }
            clusters.Add(new List<DamageEvent> { hit });
        }

        // A single run gets a null window and no "#n" suffix, which means the whole target rather
        // than one attempt.
        if (clusters.Count == 1)
        {
            yield return (new MobBossTag(targetId, null, null), name, clusters[0].Sum(e => e.Amount));
            yield break;
        }

        for (var i = 0; i < clusters.Count; i++)
        {
            var cluster = clusters[i];
            // The window runs from the run's first to its last hit timestamp, and
            // BuildEncounterUploadCore treats both ends as inclusive.
            var tag = new MobBossTag(targetId, cluster[0].Timestamp, cluster[^1].Timestamp);
            yield return (tag, $"{name} #{i + 1}", cluster.Sum(e => e.Amount));
        }
    }

    private void ApplyMobBossSearchFilter()
    {
        // The selection is captured before the items are cleared, because clearing can change the
        // selection and, through OnMobBossFilterChanged, reset these fields.
        MobBossTag? previouslySelected = _selectedTargetId is int selectedId
            ? new MobBossTag(selectedId, _selectedRunWindowStart, _selectedRunWindowEnd)
            : null;
        var search = _mobBossSearchBox?.Text ?? "";
        // Focus and caret are saved because rebuilding the items can take focus away from the
        // search box.
        var searchHadFocus = _mobBossSearchBox?.IsFocused ?? false;
        var caretIndex = _mobBossSearchBox?.CaretIndex ?? 0;

        // PvP mode lists only player entries and PvE only non-players. The search matches the row
        // name, including its "#n" suffix, ignoring case. Rows are ranked by amount across all
        // entries.
        var rows = _mobBossEntries
            .Where(entry => IsPlayer(entry.TargetId) == _pvpOnly)
            .SelectMany(entry => MobBossRowsFor(entry.TargetId, entry.Name))
            .Where(row => search.Length == 0 || row.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(row => row.Amount)
            .ToList();

        // If the combo box rejects the change with InvalidOperationException, the flag makes the
        // next RefreshMobBossFilterItems rebuild even when no entry was added.
        try
        {
            MobBossFilter.Items.Clear();
            // The "All" item is recreated on each rebuild, with bound content when a binding
            // exists and fixed content otherwise.
            _mobBossAllItem = new ComboBoxItem { Tag = _mobBossAllTag };
            if (_mobBossAllContentBinding is not null)
                BindingOperations.SetBinding(_mobBossAllItem, ContentControl.ContentProperty, _mobBossAllContentBinding);
            else
                _mobBossAllItem.Content = _mobBossAllContent;
            MobBossFilter.Items.Add(_mobBossAllItem);

            foreach (var row in rows)
            {
                // A boss display name replaces the raw name, and any run suffix is re-appended.
                // For example, "X #2" with display name "Y" becomes "Y #2".
                var label = BossInfoOf(row.Tag.TargetId)?.DisplayName ?? row.Name;
                var runSuffixIndex = row.Name.LastIndexOf(" #", StringComparison.Ordinal);
                if (runSuffixIndex >= 0 && label != row.Name)
                    label += row.Name[runSuffixIndex..];
                MobBossFilter.Items.Add(new ComboBoxItem { Content = label, Tag = row.Tag });
            }
        }
        catch (InvalidOperationException)
        {
            _mobBossFilterNeedsRebuild = true;
            return;
        }

        _mobBossFilterNeedsRebuild = false;
        // Items are matched on tag equality, so if the selected target has since split into runs
        // its window no longer matches and the selection is not restored.
        var match = MobBossFilter.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => Equals(item.Tag as MobBossTag?, previouslySelected));
        if (match is not null)
            MobBossFilter.SelectedItem = match;

        if (searchHadFocus && _mobBossSearchBox is not null)
        {
            var searchBox = _mobBossSearchBox;
            // Focus is restored at Input priority, after the rebuild has been processed, and the
            // caret is clamped to the current text length.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                searchBox.Focus();
                searchBox.CaretIndex = Math.Min(caretIndex, searchBox.Text.Length);
            }), DispatcherPriority.Input);
        }
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        ApplyClassFilterAvailability();
        try
        {
            // If the icon cannot be loaded or read, the failure is ignored and the image keeps
            // whatever source it already had.
            using var icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "assets", "app", "aiondps.ico"));
            AppIconImage.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
        }

        // The template must be applied before FindName can locate the search box part inside it.
        MobBossFilter.ApplyTemplate();
        _mobBossSearchBox = MobBossFilter.Template.FindName("PART_SearchBox", MobBossFilter) as TextBox;
        // Without the search box, neither search handler is attached.
        if (_mobBossSearchBox is null)
            return;

        _mobBossSearchBox.TextChanged += (_, _) => ApplyMobBossSearchFilter();
        MobBossFilter.DropDownOpened += (_, _) =>
        {
            // Clearing the text fires TextChanged, so each opening rebuilds the full unfiltered
            // list.
            _mobBossSearchBox.Text = "";
            Dispatcher.BeginInvoke(new Action(() => _mobBossSearchBox.Focus()), DispatcherPriority.Input);
        };
    }

    private void OnMobBossFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the window is still initializing, before the rest of the
        // UI is ready.
        if (!IsInitialized)
            return;

        // Any item whose tag is not a MobBossTag, such as the "All" item unless its tag is one,
        // clears the target and its run window.
        if ((MobBossFilter.SelectedItem as ComboBoxItem)?.Tag is MobBossTag tag)
        {
            _selectedTargetId = tag.TargetId;
            _selectedRunWindowStart = tag.WindowStart;
            _selectedRunWindowEnd = tag.WindowEnd;
        }
        else
        {
            _selectedTargetId = null;
            _selectedRunWindowStart = null;
            _selectedRunWindowEnd = null;
        }

        UpdateDpsColumnHeader();
        RefreshRows();
    }

    private void OnPvpModeToggleClicked(object sender, RoutedEventArgs e)
    {
        // A manual click turns off automatic abyss mode, unless the change comes from the
        // automatic mode applying itself.
        if (!_applyingAbyssAutomaticMode)
            _abyssAutomaticModeEnabled = false;

        // The sender decides the mode, and both buttons are set explicitly so they behave as a
        // pair.
        _pvpOnly = sender == PvpModeButton;
        PveModeButton.IsChecked = !_pvpOnly;
        PvpModeButton.IsChecked = _pvpOnly;
        // Switching to PvP drops any selected mob or run and selects the "All" item.
        if (_pvpOnly)
        {
            _selectedTargetId = null;
            _selectedRunWindowStart = null;
            _selectedRunWindowEnd = null;
            MobBossFilter.SelectedItem = _mobBossAllItem;
        }

        ApplyMobBossSearchFilter();
        UpdateDpsColumnHeader();
        RefreshRows();
        UpdateOverlayTargetModeControls();
        UpdateAbyssPvpOverlay();
    }

    private void UpdateDpsColumnHeader()
    {
        // Heal and taken modes win only outside PvP; PvP wins over a selected target, which shows
        // iDPS.
        DpsHeaderText.Text = IsHealMode && !_pvpOnly ? "Healing / HPS"
            : IsTakenMode && !_pvpOnly ? "Taken / DTPS"
            : _pvpOnly ? "Damage / DPS (PvP)"
            : _selectedTargetId.HasValue ? "Damage / iDPS"
            : "Damage / DPS";
    }

    private EncounterUploadRequest? BuildEncounterUpload(int targetId, string serverFingerprint, string serverName)
    {
        // Non-damage modes are switched to damage and refreshed for the build. The finally block
        // restores the previous mode and rows even if the build throws.
        var previousMode = _mode;
        if (previousMode == MeterMode.Damage)
            return BuildEncounterUploadCore(targetId, serverFingerprint, serverName);

        _mode = MeterMode.Damage;
        RefreshRows();
        try
        {
            return BuildEncounterUploadCore(targetId, serverFingerprint, serverName);
        }
        finally
        {
            _mode = previousMode;
            RefreshRows();
        }
    }

    private EncounterUploadRequest? BuildEncounterUploadCore(int targetId, string serverFingerprint, string serverName)
    {
        var targetHits = _aggregator.Events.Where(e => e.TargetObjectId == targetId && !e.IsHeal);
        // With a run selected, only hits inside its inclusive window count. If the start is set
        // but the end is not, nothing passes and null is returned.
        var hits = _selectedRunWindowStart is DateTime runStart
            ? targetHits
                .Where(e => e.Timestamp >= runStart
                    && _selectedRunWindowEnd is DateTime runEnd
                    && e.Timestamp <= runEnd)
                .ToList()
            : targetHits.ToList();
        if (hits.Count == 0)
            return null;

        // Without a run window, hits are trimmed to those after the last HP reset, but all hits
        // are kept when none follow it.
        if (_selectedRunWindowStart is null)
        {
            var resets = (_source?.Entities as Aion2EntityDirectory)?.HitPoints.ResetsOf(targetId);
            if (resets is not null && resets.Count > 0)
            {
                var lastAttempt = resets[^1];
                var lastAttemptHits = hits.Where(e => e.Timestamp >= lastAttempt).ToList();
                if (lastAttemptHits.Count > 0)
                    hits = lastAttemptHits;
            }
        }

        var start = hits.Min(e => e.Timestamp);
        var end = hits.Max(e => e.Timestamp);
        return BuildEncounterUpload(targetId, serverFingerprint, serverName, hits, start, end);
    }
}
