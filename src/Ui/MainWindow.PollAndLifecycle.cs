using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on every poll tick. The order of steps matters: the source is polled, owner
    /// reattribution runs, the auto-reset check runs, and only then are new events ingested, so a
    /// reset never drops the hits that begin the new fight.
    /// </summary>
    private void OnPollTimerTick(object? sender, EventArgs e)
    {
        // Slow-cadence work (overlay refreshes, keep-on-top, history flush) runs every fifth tick.
        bool slowTick = ++_slowTickCounter >= 5;
        if (slowTick)
        {
            _slowTickCounter = 0;
        }

        if (_hideUiActive && DateTime.UtcNow - _lastPreviewInvalidate > TimeSpan.FromSeconds(2))
        {
            _lastPreviewInvalidate = DateTime.UtcNow;
            _overlay?.InvalidatePreview();
        }

        // Polling happens even while paused. Pause is handed to the source, so empty batches still
        // drive the overlays, content completion and history flushing below.
        var batch = _source?.Poll(_paused) ?? CombatBatch.Empty;
        if (slowTick)
        {
            if (_contentTrackerOverlay?.IsVisible == true) _contentTrackerOverlay.UpdateResetTimers();
            if (_petProgressOverlay?.IsVisible == true)
            {
                UpdatePetProgressOverlay();
            }
            if (_petTrackerOverlay?.IsVisible == true)
            {
                UpdatePetTrackerOverlay();
            }
            // The frame-rate monitor is only told to be active while the game window is focused
            // and the meter's own UI is hidden.
            _frameRateMonitor.Update(_overlayRequested && _aionWindowActive && _hideUiActive);
        }

        _avoids.AddRange(batch.Avoids);
        _kills.AddRange(batch.Kills);
        _consumables.AddRange(batch.Consumables);
        _buffCasts.AddRange(batch.Consumables
            .Where(c => Aion2SkillNames.IsBuffEffect(c.SkillId))
            .Select(c => (c.Timestamp, c.TargetObjectId, Aion2SkillNames.Display(c.Name))));
        // Avoids, kills and consumables are kept in their own lists and never go through the
        // aggregator. Clearing damage data does not reach them unless ClearDamageData itself does
        // so.
        ObserveResurrectionStoneConsumables(batch.Consumables);
        NoteBossKills(batch.Kills);
        var damage = batch.Damage;
        UpdateAbyssPvpSession(damage, batch.Kills);
        UpdateGroupLobbyOverlay(damage);
        UpdatePvpTargetOverlay(damage, batch.Kills);
        UpdateResurrectionStoneOverlay();

        // Group content hides the pet tracker, but the pet progress overlay below is still shown
        // or refreshed.
        if (_groupContentSessionActive)
        {
            _petTrackerOverlay?.HideTracker();
        }
        else if (_overlayRequested && _aionWindowActive && _hideUiActive)
        {
            if (_petTrackerOverlay?.IsVisible == true)
            {
                // On a slow tick the visible tracker was already refreshed above, so this check
                // keeps it from being updated twice in one tick.
                if (!slowTick)
                {
                    UpdatePetTrackerOverlay();
                }
            }
            else
            {
                ShowPetTrackerOverlay();
            }
        }

        if (_overlayRequested && _aionWindowActive && _hideUiActive)
        {
            if (_petProgressOverlay?.IsVisible == true)
            {
                if (!slowTick)
                {
                    UpdatePetProgressOverlay();
                }
            }
            else
            {
                ShowPetProgressOverlay();
            }
        }
        UpdateOverlayControlBarState();

        // Owners that resolved after their hits were ingested get moved onto the owner before the
        // new batch is counted.
        if (_source?.Entities is Aion2EntityDirectory directory)
        {
            foreach (var (objectId, ownerId) in directory.DrainResolvedOwners())
            {
                _aggregator.Reattribute(objectId, ownerId);
            }
        }

        // The reset check has to come before IngestEvents. StartsNewFight compares the batch
        // against the last hit already in the aggregator, and after ingesting, that last hit would
        // belong to this same batch.
        if (_autoReset && !_historyMode && (StartsNewFight(damage) || StartsNewBossPull(damage)))
        {
            ClearDamageData(false, false);
        }

        // Rows are refreshed when any kind of event arrives, not only damage, so that kill, avoid
        // and consumable columns stay current.
        if (damage.Count > 0 || batch.Avoids.Count > 0 || batch.Kills.Count > 0 || batch.Consumables.Count > 0)
        {
            if (damage.Count > 0)
            {
                _aggregator.IngestEvents(damage);
            }
            RefreshRows();
            if (damage.Count > 0 && _hideUiActive && _compactOverlay)
            {
                FollowNewestRun();
            }
        }

        DetectContentCompletion(batch.Kills);
        if (_hideUiActive && _compactOverlay)
        {
            UpdateCompactOverlayCombatPresentation();
        }

        if (slowTick && Topmost && IsVisible)
        {
            NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
        }

        if (slowTick)
        {
            // This normal flush passes flushAll = false, so the recorder is left to decide which
            // fights count as finished. A full flush happens only in OnClosed.
            RecordFinishedFights(false);
        }
    }

    /// <summary>
    /// True when the earliest hit of the new batch comes at least the auto-reset idle time after the
    /// last recorded hit and no boss fight is still in progress.
    /// </summary>
    private bool StartsNewFight(IReadOnlyList<DamageEvent> batch)
    {
        // Heals are left out on both sides of the comparison, so healing done while out of combat
        // never keeps a fight open or starts a new one. A batch made only of heals returns false.
        DateTime? firstHit = null;
        foreach (var ev in batch)
        {
            if (ev.IsHeal) continue;
            if (firstHit is null || ev.Timestamp < firstHit.Value)
            {
                firstHit = ev.Timestamp;
            }
        }
        if (firstHit is not { } batchStart) return false;

        var events = _aggregator.Events;
        DateTime? lastHit = null;
        for (int i = events.Count - 1; i >= 0; i--)
        {
            if (!events[i].IsHeal)
            {
                lastHit = events[i].Timestamp;
                break;
            }
        }

        // A new fight needs an earlier non-heal hit in the aggregator. For example, with an idle
        // time of 30 s, a last hit at 12:00:00 and a batch whose first hit is at 12:00:30 starts a
        // new fight, while a first hit at 12:00:29 does not.
        if (lastHit is { } previous && batchStart - previous >= _autoResetIdle)
        {
            return !BossFightUnfinished();
        }
        return false;
    }

    /// <summary>
    /// A boss counts as unfinished when it is still alive, its HP is below 99% of the highest value
    /// seen, and the aggregator holds at least one non-heal hit on it. A boss that is untouched, or
    /// only chipped by less than 1%, does not block a reset. The except argument leaves one boss
    /// out of the check.
    /// </summary>
    private bool BossFightUnfinished(int? except = null)
    {
        if (_source?.Entities is not AionDPS.Aion2.Aion2EntityDirectory entities) return false;
        foreach (var (entityId, _) in entities.KnownBosses())
        {
            if (entityId == except) continue;
            var latest = entities.HitPoints.Latest(entityId);
            if (latest is not { } sample || sample.Hp <= 0) continue;
            var peak = entities.HitPoints.HighestSeen(entityId);
            if (peak is not null && sample.Hp < peak.Value * 0.99
                && _aggregator.Events.Any(e => !e.IsHeal && e.TargetObjectId == entityId))
                return true;
        }
        return false;
    }

    private void InitializeFightHistory(MeterSettings settings)
    {
        _recordFightHistory = settings.RecordFightHistory;
        // The store is opened only once. Later calls just refresh the record flag.
        if (_fightStore is not null)
        {
            return;
        }

        try
        {
            _fightStore = new FightStore(FightStore.DefaultPath);
            _fightRecorder = new FightRecorder(_fightStore);
            _fightStore.Prune(settings.HistoryRetentionDays, settings.HistoryMaxFights);
        }
        catch (Exception ex)
        {
            // If the store fails to open, _fightStore stays null. Recording is then skipped and
            // the history menu shows a notice instead.
            ShowUploadStatus("Fight history unavailable: " + ex.Message);
        }
    }

    private void RecordFinishedFights(bool flushAll, bool force = false, PendingContentCompletion? completion = null)
    {
        // While a saved fight is being viewed, recording is off, because the aggregator holds
        // reloaded events and not live ones. The force flag overrides only the user setting.
        if (_historyMode
            || (!_recordFightHistory && !force)
            || _fightRecorder is null
            || _aggregator.Events.Count == 0)
        {
            return;
        }

        try
        {
            int recorded = _fightRecorder.Tick(_aggregator.Events, DateTime.Now, BuildFightContext(completion), flushAll, _consumables);
            if (recorded > 0)
            {
                // Per-target pace records are cleared after a fight is saved, so they get worked
                // out again against the new history.
                _overlayRecordPaceByTargetName.Clear();
            }
            if (recorded > 0 && _fightHistoryWindow is not null)
            {
                _fightHistoryWindow.Refresh();
            }
        }
        catch (Exception ex)
        {
            ShowUploadStatus("Fight history: " + ex.Message);
        }
    }

    private void OnAppMenuClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = !AppMenu.IsSubmenuOpen;
        e.Handled = true;
    }

    private void OnFightHistoryClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;

        if (_fightStore is null)
        {
            ShowUploadStatus("Fight history is unavailable - see the earlier notice.");
            return;
        }

        if (_fightHistoryWindow is not null)
        {
            _fightHistoryWindow.Refresh();
            _fightHistoryWindow.Activate();
            return;
        }

        _fightHistoryWindow = new FightHistoryWindow(_fightStore) { Owner = this };
        _fightHistoryWindow.LoadRequested += EnterHistoryMode;
        // The history window is a single instance. Clearing the field when it closes lets the next
        // click create a fresh one.
        _fightHistoryWindow.Closed += (_, _) => _fightHistoryWindow = null;
        _fightHistoryWindow.Show();
    }

    private void OnHistoryBannerClicked(object sender, MouseButtonEventArgs e)
    {
        ExitHistoryMode();
    }

    private void ExitHistoryMode()
    {
        if (!_historyMode)
        {
            return;
        }

        // Leaving history mode wipes the loaded fight, still in history mode so that it is not
        // recorded again, and restarts capture with the settings reloaded from disk.
        ClearDamageData(false, false);
        _historyMode = false;
        HistoryBanner.Visibility = Visibility.Collapsed;
        OverlaySessionLabel.Text = "Meu DPS";
        StartCapture(MeterSettings.Load());
        RefreshRows();
    }

    private string ResolveDisplayName(int objectId)
        => _source?.Entities.NameFor(objectId) ?? $"0x{objectId:X8}";

    private string ResolveLocalizedTargetName(int objectId)
        => BossInfoOf(objectId)?.DisplayName ?? ResolveDisplayName(objectId);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _overlay = new NativeOverlay(this);
        if (!SuppressTrayIcon)
        {
            CreateTrayIcon();
        }

        _hotkeys = new GlobalHotkeys(this);
        _hotkeys.Pressed += action =>
            Dispatcher.Invoke(() => OnHotkeyPressed(action), DispatcherPriority.Input);
        ApplyHotkeys(MeterSettings.Load());
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        SaveWindowStateToSettings();
        base.OnClosing(e);
    }

    private void SaveWindowStateToSettings()
    {
        var settings = MeterSettings.Load();
        SaveWindowGeometry(settings);
        settings.Save();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Both timers are stopped before the final flush, so no tick can run against a disposed
        // store. The flush must come before _fightStore.Dispose.
        _pollTimer.Stop();
        _updateTimer.Stop();
        RecordFinishedFights(true);
        _fightStore?.Dispose();
        ReplaceSource(null);
        _contentTrackerOverlay?.CloseForOwner();
        _contentTrackerOverlay = null;
        _timerOverlay?.CloseForOwner();
        _timerOverlay = null;
        _pvpTargetOverlay?.CloseForOwner();
        _pvpTargetOverlay = null;
        CloseResurrectionStoneOverlay();
        _petTrackerOverlay?.CloseForOwner();
        _petTrackerOverlay = null;
        _petProgressOverlay?.CloseForOwner();
        _petProgressOverlay = null;
        _overlayControlBar?.CloseForOwner();
        _overlayControlBar = null;
        _groupLobbyOverlay?.CloseForOwner();
        _groupLobbyOverlay = null;
        _frameRateMonitor.Dispose();
        _overlay?.Dispose();
        _hotkeys?.Dispose();
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }
}
