/*
 * Uploads fights and character profiles to the leaderboard through UploadClient, saves and loads
 * session files, carries a session across an app restart, and sets up the tray icon. Boss uploads
 * queue kill by kill and go out when a DispatcherTimer fires; own-profile uploads are delayed the
 * same way. Each batch upload temporarily overwrites the shared selection (_selectedTargetId plus
 * the run-window bounds) so each payload is built for one boss, then restores the saved selection
 * and refreshes the rows. Loading a session swaps in a replay source and sets _historyMode, which
 * stops automatic boss uploads from running on replayed kills.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;
using AionDPS.Update;
using System.Security.Cryptography;
using System.Text;
using AionDPS.Upload;
using Microsoft.Win32;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// The boss the window is currently pointed at - the explicit tab/selection, or the target
    /// the player hit/was hit by most recently. Never a whole-session aggregate: either there
    /// is a specific fight to file, or there isn't.
    private int? MostRecentlyFoughtTargetId()
    {
        // Only mob/boss entries whose target is not a player count. Non-heal events on those
        // targets are grouped by target, and the target hit most recently wins. Example: boss A
        // last hit at t=100 and boss B at t=250 gives B. With no matching events the result is
        // null.
        var knownIds = _mobBossEntries.Where(entry => !IsPlayer(entry.TargetId)).Select(entry => entry.TargetId).ToHashSet();
        return _aggregator.Events
            .Where(ev => !ev.IsHeal && knownIds.Contains(ev.TargetObjectId))
            .GroupBy(ev => ev.TargetObjectId)
            .OrderByDescending(g => g.Max(ev => ev.Timestamp))
            .Select(g => (int?)g.Key)
            .FirstOrDefault();
    }

    /// Upload the boss the player has in view to the leaderboard.
    private async void OnUploadCurrentBossClicked(object sender, RoutedEventArgs e)
    {
        // An explicit tab selection always takes precedence over the most recent fight.
        var selectedTargetId = _selectedTargetId ?? MostRecentlyFoughtTargetId();
        if (!selectedTargetId.HasValue)
        {
            // No specific fight is filed, but a player-only run can still go up from the
            // roster the meter has collected.
            if (_source?.Entities is Aion2EntityDirectory)
            {
                // The roster-only upload is offered only when the entity source is an
                // Aion2EntityDirectory. Other sources fall through to the status message.
                await UploadPlayersOnlyAsync();
            }
            else
            {
                ShowUploadStatus("No boss fights recorded yet.");
            }
            return;
        }

        var identity = ResolveServerIdentity();
        // Proceeds only when the resolved identity has a non-null fingerprint. Otherwise the
        // server is reported as unidentified and nothing is sent.
        if (identity is not ({ } fingerprint, var displayName))
        {
            ShowUploadStatus(ServerNotIdentified);
            return;
        }
        // A null payload means the builder found nothing to file for this target.
        var payload = BuildEncounterUpload(selectedTargetId.Value, fingerprint, displayName);
        if (payload == null)
        {
            ShowUploadStatus("Nothing recorded for this boss yet.");
            return;
        }
        ShowUploadStatus("Uploading...");
        // The status line reflects the result's Success flag, or shows its Error text.
        var result = await UploadClient.SendAsync(payload, "private");
        ShowUploadStatus(result.Success ? "Uploaded." : $"Upload failed: {result.Error}");
    }

    /// A player-only run is still a run: when no boss fight is filed but players were
    /// observed, upload the roster alone.
    private async Task UploadPlayersOnlyAsync()
    {
        // Uses the same identity check as the encounter path, so profiles are scoped to the same
        // server.
        if (ResolveServerIdentity() is not ({ } fingerprint, var displayName))
        {
            ShowUploadStatus(ServerNotIdentified);
            return;
        }
        var payload = BuildProfilesUpload(fingerprint, displayName);
        if (payload == null)
        {
            ShowUploadStatus("No character data to upload yet - log in once with the meter running.");
            return;
        }
        // The status message shows the participant count after the builder's cap has been applied.
        ShowUploadStatus($"Uploading {payload.Participants.Count} character(s)...");
        var result = await UploadClient.SendProfilesAsync(payload);
        ShowUploadStatus(result.Success
            ? $"Uploaded {payload.Participants.Count} character(s)."
            : $"Upload failed: {result.Error}");
    }

    /// Push the local player's own profile a few seconds after the last change; each call
    /// restarts the wait.
    private void ScheduleOwnProfileUpload()
    {
        // Settings are reloaded on every call, so turning the toggle off stops later uploads
        // without a restart.
        if (Headless || !MeterSettings.Load().AutoUploadProfile) return;
        if (_profileUploadTimer == null)
        {
            // The timer is created once. Its handler stops the timer before uploading, so each
            // burst of changes produces exactly one upload.
            _profileUploadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _profileUploadTimer.Tick += async (_, _) => { _profileUploadTimer.Stop(); await UploadOwnProfileAsync(); };
        }
        // Stop followed by Start restarts the 8-second countdown. Example: changes at t=0 and t=5
        // lead to an upload at about t=13.
        _profileUploadTimer.Stop();
        _profileUploadTimer.Start();
    }

    /// Remember which boss NPCs have been killed, and upload each one's fight shortly
    /// after the kills go quiet. The whole burst batches into a single upload pass.
    private void NoteBossKills(IReadOnlyList<KillEvent> kills)
    {
        // No auto-upload runs while a loaded session is shown, because those kills are replayed
        // and not live.
        if (kills.Count == 0 || Headless || _historyMode) return;
        if (!MeterSettings.Load().AutoUploadBoss) return;
        foreach (var kill in kills)
        {
            // Only non-player victims that BossNpcIdOf resolves to a boss NPC are queued.
            if (!kill.VictimIsPlayer
                && BossNpcIdOf(kill.VictimObjectId) != null)
            {
                _bossesToUpload.Add(kill.VictimObjectId);
            }
        }
        // A batch with no boss kills leaves any pending countdown untouched.
        if (_bossesToUpload.Count == 0) return;
        if (_bossUploadTimer == null)
        {
            // This uses the same restart-on-each-call pattern with a 4-second quiet period, so
            // kills close together share one upload pass.
            _bossUploadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _bossUploadTimer.Tick += async (_, _) => { _bossUploadTimer.Stop(); await UploadKilledBossesAsync(); };
        }
        _bossUploadTimer.Stop();
        _bossUploadTimer.Start();
    }

    /// Upload every boss queued from the kill log, then restore the tab the player
    /// had in view - the upload path swaps the selected target to build each payload.
    private async Task UploadKilledBossesAsync()
    {
        // The queue is copied and then cleared before any await. Kills that arrive during the
        // upload start a new batch and a new countdown.
        var bosses = _bossesToUpload.ToList();
        _bossesToUpload.Clear();
        var identity = ResolveServerIdentity();
        // The queue has already been cleared at this point, so an unidentified server drops this
        // batch.
        if (identity is not ({ } fingerprint, var displayName))
        {
            ShowUploadStatus(ServerNotIdentified); return;
        }

        // The selection is saved so it can be restored after the loop has pointed it at each boss
        // in turn.
        var previousTarget = _selectedTargetId;
        var previousRunWindowStart = _selectedRunWindowStart;
        var previousRunWindowEnd = _selectedRunWindowEnd;
        var uploaded = 0;
        string? lastError = null;
        foreach (var targetId in bosses)
        {
            // The run window is cleared so the whole fight against this target is selected. The
            // rows are then refreshed before the payload is built.
            _selectedTargetId = targetId;
            _selectedRunWindowStart = null;
            _selectedRunWindowEnd = null;
            RefreshRows();
            var payload = BuildEncounterUpload(targetId, fingerprint, displayName);
            if (payload == null) continue;
            var result = await UploadClient.SendAsync(payload, "private");
            if (result.Success) uploaded++; else lastError = result.Error;
        }
        _selectedTargetId = previousTarget;
        _selectedRunWindowStart = previousRunWindowStart;
        _selectedRunWindowEnd = previousRunWindowEnd;
        RefreshRows();
        // At least one success reports a count. Otherwise the last error is shown. If every
        // payload was null, the status is left unchanged.
        if (uploaded > 0)
            ShowUploadStatus(uploaded == 1 ? "Boss fight uploaded." : $"{uploaded} boss fights uploaded.");
        else if (lastError != null)
            ShowUploadStatus($"Upload failed: {lastError}");
    }

    /// Upload the local player's profile. Skips quietly until the character and its
    /// equipment are known, and dedupes identical payloads by hash.
    private async Task UploadOwnProfileAsync()
    {
        // Each guard returns without a message: no directory, no local character with Restored
        // false, or no equipment read yet.
        if (_source?.Entities is not Aion2EntityDirectory directory) return;
        if (directory.LocalCharacter is not { Restored: false } own) return;
        if (directory.LocalEquipment.Count == 0) return;
        if (ResolveServerIdentity() is not ({ } fingerprint, var displayName))
        {
            // The unidentified-server hint appears only once, because this flag is never reset
            // here.
            if (!_profileUploadHintShown)
            {
                _profileUploadHintShown = true;
                ShowUploadStatus(ServerNotIdentified);
            }
            return;
        }
        var payload = BuildProfilesUpload(fingerprint, displayName, ownOnly: true);
        if (payload == null) return;
        // The participant list is serialized to JSON, hashed with SHA-1, and hex-encoded. A
        // payload identical to the last successful upload is skipped.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(payload.Participants))));
        if (hash == _lastProfileUploadHash) return;
        var result = await UploadClient.SendProfilesAsync(payload);
        if (result.Success)
        {
            // The hash is stored only on success, so a failed upload is retried the next time the
            // timer fires.
            _lastProfileUploadHash = hash;
            ShowUploadStatus($"Profile of {own.Name} uploaded ({displayName}).");
        }
        else
        {
            ShowUploadStatus($"Profile upload failed: {result.Error}");
        }
    }

    /// Roster profiles for the current server, always led by the local player. The players'
    /// server scope is the same identity the encounter uploads use.
    /// <param name="ownOnly">Send only the local player - the self-sync upload.</param>
    private ProfilesUploadRequest? BuildProfilesUpload(string fingerprint, string displayName,
        bool ownOnly = false)
    {
        // Without the Aion2 directory and a known local character there is no roster to send.
        if (_source?.Entities is not Aion2EntityDirectory directory
            || directory.LocalCharacter is not { } own)
        {
            return null;
        }

        var participants = new List<ProfileParticipantUpload>();
        // Fall back to the starting class only when no live class has been read yet.
        var ownClassName = directory.ClassOf(own.CombatId) ?? Aion2SkillNames.ClassFromCode(own.ClassCode) ?? "";
        // If no class name is resolved for the local player, nothing is uploaded at all.
        if (ownClassName.Length == 0) return null;
        // The local player is added first and marked exposed, so they lead the list.
        AddProfile(own.CombatId, own.Name, ownClassName, exposed: true);

        // Teammates seen in-world or in combat ride along, unexposed.
        foreach (var combatId in ownOnly ? [] : directory.SeenProfileIds())
        {
            var name = directory.NameFor(combatId);
            // The fallback turns a seen profile's ClassId into a code as ClassId*4+1. For example,
            // ClassId 3 is looked up as 13.
            var teammateClass = directory.ClassOf(combatId)
                ?? (directory.SeenProfileOf(combatId)?.ClassId is { } classId
                    ? Aion2SkillNames.ClassFromCode(classId * 4 + 1)
                    : null);
            // Skipped here: the local player (already added), unnamed ids, placeholder names
            // starting with "Player #", and ids with no class.
            if (combatId == own.CombatId || name == null || name.StartsWith("Player #") || teammateClass == null)
                continue;
            AddProfile(combatId, name, teammateClass, exposed: false);
        }

        // The list is capped at 60 entries. The local player is added first, so they are always
        // kept.
        return participants.Count == 0
            ? null
            : new ProfilesUploadRequest(AppVersion.Text, fingerprint, displayName,
                participants.Take(60).ToList(), "aion2");

        // This local function captures directory, own and participants. The local character is
        // passed to ProfilePublicJson.Build only for the local player's own entry.
        void AddProfile(int combatId, string name, string className, bool exposed)
        {
            var profile = directory.SeenProfileOf(combatId);
            var json = ProfilePublicJson.Build(profile, combatId == own.CombatId ? own : null);
            // Gear score and item level are sent only when positive. Otherwise, and when no
            // profile was seen, they are null.
            var gearScore = profile?.GearScore is { Value: > 0 } g ? (int?)g.Value : null;
            var itemLevel = profile?.BasicItemLevel is { Value: > 0 } b ? (int?)b.Value : null;
            // The enchanted-item count is null when no profile exists, and is also sent as null
            // when it is zero.
            var enchantedItems = profile?.Equipment.Count(e => e.EnchantLevel > 0);
            participants.Add(new ProfileParticipantUpload(name, className, exposed, json, gearScore, itemLevel, enchantedItems > 0 ? enchantedItems : null));
        }
    }

    /// Upload every boss fight recorded since the last Clear, one after another.
    private async void OnUploadLastRunClicked(object sender, RoutedEventArgs e)
    {
        // Save the current tab selection so it can be restored once the batch finishes.
        var previousTarget = _selectedTargetId;
        var previousRunWindowStart = _selectedRunWindowStart;
        var previousRunWindowEnd = _selectedRunWindowEnd;

        // Every entry's target id is taken here, without the player filter that
        // MostRecentlyFoughtTargetId applies.
        var targetIds = _mobBossEntries.Select(entry => entry.TargetId).ToList();
        if (targetIds.Count == 0)
        {
            ShowUploadStatus("No boss fights recorded since the last Clear."); return;
        }

        if (ResolveServerIdentity() is not ({ } fingerprint, var displayName))
        {
            ShowUploadStatus(ServerNotIdentified); return;
        }

        ShowUploadStatus($"Uploading {targetIds.Count} boss fight(s)...");
        var uploaded = 0;
        string? lastError = null;
        var first = true;
        foreach (var targetId in targetIds)
        {
            // Uploads are spaced 100 ms apart, with no delay before the first one.
            if (!first) await Task.Delay(100);
            first = false;

            // Briefly select this boss, then rebuild.
            _selectedTargetId = targetId;
            // The run window is cleared so each upload covers the boss's whole fight and not a
            // previously chosen run.
            _selectedRunWindowStart = null;
            _selectedRunWindowEnd = null;
            RefreshRows();

            var payload = BuildEncounterUpload(targetId, fingerprint, displayName);
            if (payload == null) continue;
            var result = await UploadClient.SendAsync(payload, "private");
            if (result.Success) uploaded++; else lastError = result.Error;
        }

        // Restore the tab the player had in view.
        _selectedTargetId = previousTarget;
        _selectedRunWindowStart = previousRunWindowStart;
        _selectedRunWindowEnd = previousRunWindowEnd;
        RefreshRows();

        // The status has three outcomes: some uploaded, none had data (no error recorded), or the
        // last error.
        ShowUploadStatus(uploaded > 0
            ? $"Uploaded {uploaded} of {targetIds.Count} boss fight(s)."
            : lastError is null ? "No boss fight had anything to upload." : $"Upload failed: {lastError}");
    }

    private void ShowUploadStatus(string message)
    {
        // The status text is made visible but never hidden here, so it stays on screen until the
        // next message.
        UploadStatusText.Text = message;
        UploadStatusText.Visibility = Visibility.Visible;
    }

    private void OnClassFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still initializing, before the rows can be
        // refreshed. The filter becomes the selected item's Tag string, or null.
        if (!IsInitialized) return;
        _selectedClassFilter = (ClassFilter.SelectedItem as ComboBoxItem)?.Tag as string;
        RefreshRows();
    }

    private void OnLoadSessionClicked(object sender, RoutedEventArgs e)
    {
        // The menu is closed before the modal dialog opens.
        AppMenu.IsSubmenuOpen = false;
        // The directory is created first so the dialog's initial directory exists. This call does
        // nothing if it is already there.
        Directory.CreateDirectory(SessionFile.DefaultDirectory);

        var dialog = new OpenFileDialog { InitialDirectory = SessionFile.DefaultDirectory, Filter = "A2 Overlay session (*.aiondps)|*.aiondps" };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Only the listed I/O, format and access exceptions are caught and shown in a warning
            // box. Anything else propagates.
            var session = SessionFile.Load(dialog.FileName);
            LoadSessionIntoMeter(session);
            ShowUploadStatus($"Loaded session from {session.SavedAt:g} ({session.Events.Count} event(s)).");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            ThemedMessageBox.Show(this, $"Não foi possível carregar esta sessão.\n\n{ex.Message}",
                "Carregar sessão", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSaveSessionClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        // The empty check runs before the dialog, so the user is never asked for a path with
        // nothing to save.
        if (_aggregator.Events.Count == 0)
        {
            ShowUploadStatus("Nothing to save yet - no damage has been recorded this session.");
            return;
        }

        Directory.CreateDirectory(SessionFile.DefaultDirectory);
        var dialog = new SaveFileDialog
        {
            InitialDirectory = SessionFile.DefaultDirectory,
            FileName = $"Session {DateTime.Now:yyyy-MM-dd HH-mm-ss}.aiondps",
            Filter = "A2 Overlay session (*.aiondps)|*.aiondps",
            DefaultExt = ".aiondps"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Names are resolved now, while the live source still knows them, so the file can label
        // every id it contains.
        var names = CollectSessionNames();

        try
        {
            // The directory snapshot is null when the source is not an Aion2EntityDirectory.
            SessionFile.Save(dialog.FileName, _aggregator.Events, _avoids, _kills, names,
                (_source?.Entities as Aion2EntityDirectory)?.Snapshot(), _consumables);
            ShowUploadStatus($"Session saved to {Path.GetFileName(dialog.FileName)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ThemedMessageBox.Show(this, $"Não foi possível salvar esta sessão.\n\n{ex.Message}",
                "Salvar sessão", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// Display names for every entity the recorded events refer to.
    private Dictionary<int, string> CollectSessionNames()
    {
        var ids = new HashSet<int>();
        // Ids are gathered from all four event lists, including optional killers, so no referenced
        // entity is left unnamed.
        foreach (var ev in _aggregator.Events) { ids.Add(ev.SourceObjectId); ids.Add(ev.TargetObjectId); }
        foreach (var ev in _avoids) { ids.Add(ev.SourceObjectId); ids.Add(ev.TargetObjectId); }
        foreach (var ev in _kills) { ids.Add(ev.VictimObjectId); if (ev.KillerObjectId is { } k) ids.Add(k); }
        foreach (var ev in _consumables) { ids.Add(ev.ActorObjectId); ids.Add(ev.TargetObjectId); }
        // Each unique id maps to its current display name.
        return ids.ToDictionary(id => id, id => ResolveDisplayName(id));
    }

    /// Where the session is parked while the app restarts, so the new process resumes the
    /// boss fights, names and roster instead of opening empty.
    private static string RestartSnapshotPath => Path.Combine(Path.GetTempPath(), "A2Overlay", "restart-session.aiondps");

    private void SaveRestartSnapshot()
    {
        // Nothing is parked for a loaded session or an empty meter.
        if (_historyMode || _aggregator.Events.Count == 0) return;
        try
        {
            // The temp subfolder is created before saving. Failures are swallowed below, so a
            // restart still proceeds.
            Directory.CreateDirectory(Path.GetDirectoryName(RestartSnapshotPath)!);
            SessionFile.Save(RestartSnapshotPath, _aggregator.Events, _avoids, _kills,
                CollectSessionNames(), (_source?.Entities as Aion2EntityDirectory)?.Snapshot(), _consumables);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort: a lost snapshot only costs the encounters, not the app
        }
    }

    private void TryRestoreRestartSnapshot()
    {
        var path = RestartSnapshotPath;
        // Restore is skipped in headless runs and when no snapshot file exists.
        if (Headless || !File.Exists(path)) return;
        try
        {
            var session = SessionFile.Load(path);
            // The file is deleted right after loading, so a snapshot is used at most once, even if
            // it is then found too old.
            File.Delete(path);
            // A snapshot nobody picked up in time is stale history.
            if (DateTime.Now - session.SavedAt > RestartSnapshotMaxAge || session.Events.Count == 0) return;
            // The roster is restored before the events are ingested, so names and classes are
            // available when the rows are built.
            if (session.Directory is { } dirSnap && _source?.Entities is Aion2EntityDirectory dir)
                dir.RestoreFrom(dirSnap);
            _avoids.AddRange(session.Avoids);
            _kills.AddRange(session.Kills);
            // Missing consumables are treated as an empty list.
            _consumables.AddRange(session.Consumables ?? []);
            _aggregator.IngestEvents(session.Events);
            RefreshRows();
            ShowUploadStatus($"Resumed {session.Events.Count:N0} event(s) from before the restart.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // If loading fails, the unreadable snapshot is removed. An IOException during that
            // delete is ignored.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    private void OnRestartClientClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        // The snapshot and window state are written before the new process starts, so the new
        // instance can pick them up.
        SaveRestartSnapshot();
        SaveWindowStateToSettings();
        // Relaunch the running executable, then shut this instance down.
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        // Shell execution launches the same executable path. If ProcessPath is null, nothing is
        // saved-and-relaunched beyond the two saves above.
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    private void LoadSessionIntoMeter(SessionFile.LoadedSession session)
    {
        // Called before history mode is set and before the source is replaced.
        RecordFinishedFights(true, false, null);
        _historyMode = true;

        // The replay source's Entities is cast to Aion2EntityDirectory. The cast throws if the
        // source exposes a different type.
        var replay = new FakeCombatSource("You", SourceCapabilities.None);
        // Every named id maps to itself, and unnamed ids fall back to their own value, so ids pass
        // through unchanged.
        var idMap = session.Names.ToDictionary(kv => kv.Key, kv => kv.Key);
        // The saved roster gives the replay its players, classes and bosses back.
        var replayDirectory = (Aion2EntityDirectory)replay.Entities;
        if (session.Directory is { } savedDirectory)
            replayDirectory.RestoreFrom(savedDirectory);

        // The source is replaced and the data cleared before the saved lists are appended, so the
        // live session does not mix with the loaded one.
        ReplaceSource(replay);
        ClearDamageData(false, false);
        // Names the roster does not hold (mobs, adds) name their targets.
        foreach (var (id, name) in session.Names)
            if (!replayDirectory.HasName(id))
                _targetNames[id] = name;

        // Records are copied with `with`, replacing only their id fields.
        var events = session.Events.Select(ev => ev with
        {
            SourceObjectId = idMap.GetValueOrDefault(ev.SourceObjectId, ev.SourceObjectId),
            TargetObjectId = idMap.GetValueOrDefault(ev.TargetObjectId, ev.TargetObjectId)
        }).ToList();

        _avoids.AddRange(session.Avoids.Select(ev => ev with
        {
            SourceObjectId = idMap.GetValueOrDefault(ev.SourceObjectId, ev.SourceObjectId),
            TargetObjectId = idMap.GetValueOrDefault(ev.TargetObjectId, ev.TargetObjectId)
        }));
        _kills.AddRange(session.Kills.Select(ev => ev with
        {
            VictimObjectId = idMap.GetValueOrDefault(ev.VictimObjectId, ev.VictimObjectId),
            KillerObjectId = ev.KillerObjectId is { } killer
                ? idMap.GetValueOrDefault(killer, killer)
                : null
        }));
        _consumables.AddRange((session.Consumables ?? []).Select(ev => ev with
        {
            ActorObjectId = idMap.GetValueOrDefault(ev.ActorObjectId, ev.ActorObjectId),
            TargetObjectId = idMap.GetValueOrDefault(ev.TargetObjectId, ev.TargetObjectId)
        }));
        // Events are ingested after the side lists are filled, and then the rows are refreshed
        // once.
        _aggregator.IngestEvents(events);

        // The banner uses the localized format string with the session's save time.
        HistoryBanner.Text = string.Format(LocalizationManager.Instance["Main.SessionBanner"], session.SavedAt.ToString("g"));
        HistoryBanner.Visibility = Visibility.Visible;
        RefreshRows();
        // Brings the window to the front after the file dialog closes.
        Activate();
    }

    private void OnOpenSessionsFolderClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        Directory.CreateDirectory(SessionFile.DefaultDirectory);
        // The folder is opened through the shell after making sure it exists.
        Process.Start(new ProcessStartInfo(SessionFile.DefaultDirectory) { UseShellExecute = true });
    }

    private void CreateTrayIcon()
    {
        // No tray icon is created in headless runs.
        if (Headless) return;
        var loc = LocalizationManager.Instance;
        try
        {
            // The entry with a null label and null action sits between Check for Updates and Exit.
            // IOException or ArgumentException is swallowed and leaves _trayIcon null, so the
            // null-conditional calls on it do nothing.
            _trayIcon = new TrayIcon(
                this,
                Path.Combine(AppContext.BaseDirectory, "assets", "app", "aiondps.ico"),
                $"A2 Overlay {AppVersion.Text}",
                (loc["Main.Tray.Show"],        () => _trayIcon?.Restore()),
                (loc["Main.Tray.ToggleUi"],    SetHideUi),
                (loc["Main.MenuApp.CheckForUpdates"], () => RunUpdateCheck(true)),
                (null, null),
                (loc["Main.Tray.Exit"],        Close));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { }
    }

    private void OnMinimizeToTrayClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        // Without a tray icon this does nothing, and the window stays as it is.
        _trayIcon?.HideWindow();
    }
}
