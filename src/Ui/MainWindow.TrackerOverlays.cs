/*
 * Extends the main window to upload or replay saved fights, expose character and pet state to
 * other windows, and manage the floating overlay windows. Overlay visibility depends on two flags:
 * _overlayRequested (set by ShowOverlayOnly, cleared by HideOverlay) and _aionWindowActive (set by
 * SetAionWindowActive); these route to either RestoreSelectedOverlayWindows or HideOverlayWindows.
 * Each overlay window is created on first show. Its Dismissed handler sets a per-overlay flag and
 * saves the preference, and its Closed handler nulls the field so the next show builds a new
 * window. Pet collection state is cloned under _petCollectionSync before use. Static helpers
 * decide when group content has started, and hotkeys map to window actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AionDPS.Aion2;
using AionDPS.Aion2.Capture;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.Data;
using AionDPS.History;
using AionDPS.Presence;
using AionDPS.Update;
using AionDPS.Upload;
using System.Threading.Channels;
using System.Windows.Controls;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AionDPS.Ui;

public partial class MainWindow
{
    /// <summary>
    /// Uploads one locally saved fight to the community server (same path used to share a live fight). Training and PvP fights
    /// are rejected before the network call. The <paramref name="visibility"/> is "public" for anyone or "private" for a
    /// private share visible only to the owner.
    /// </summary>
    public async Task<UploadResult> ShareFightHistoryAsync(FightDetail detail, string visibility)
    {
        // Training is checked before PvP, so a fight flagged as both returns the training message,
        // and neither kind reaches the network.
        if (detail.Summary.IsTraining)
        {
            return UploadResult.Failed("Combates contra bonecos de treino permanecem locais e não são compartilhados.");
        }

        if (detail.Summary.IsPvp)
        {
            return UploadResult.Failed("Combates PvP permanecem locais até o servidor aceitar o esquema PvP sem tratá-los como chefes.");
        }

        // Builds one upload entry per participant. The local player keeps its real name, while
        // every other player gets a sequential anonymous label in participant order.
        var members = new List<ParticipantUpload>();
        var otherIndex = 0;
        foreach (var participant in detail.Participants)
        {
            // The name map pairs object ids with names, so one participant can own several ids.
            // Every id whose name equals the participant's name is collected, and events from all
            // of them are credited to that participant.
            var ids = detail.Names.Where(pair => pair.Value == participant.Name).Select(pair => pair.Key).ToHashSet();
            // Only events whose source is one of those ids are kept; events the participant
            // received are not part of this list.
            var damage = detail.Events.Where(e => ids.Contains(e.SourceObjectId)).ToList();
            // The same event list feeds both breakdowns, and the isHeal flag passed to
            // SkillBreakdown.For decides which one fills the skills list and which fills the buffs
            // list.
            var skills = SkillBreakdown.For(damage, isHeal: false).Select(s => new SkillUsageUpload(s.Skill, s.Hits, s.CritHits, s.Total, s.Min, s.Max)).ToList();
            var buffs = SkillBreakdown.For(damage, isHeal: true).Select(s => new SkillUsageUpload(s.Skill, s.Hits, s.CritHits, s.Total, s.Min, s.Max)).ToList();
            // Pre-increment starts numbering at 1. For participants [other, self, other], the
            // labels are "Jogador 1", the self name, then "Jogador 2".
            var anonymous = participant.IsSelf ? participant.Name : $"Jogador {++otherIndex}";
            // A null Dps is sent as 0.
            members.Add(new ParticipantUpload(anonymous, participant.ClassName, participant.Faction, participant.IsSelf, participant.Damage, participant.Dps ?? 0, participant.Dps ?? 0, participant.Healing, 0, skills, buffs, participant.DamageTaken));
        }

        // The fallback label only feeds the server slug; ServerDisplayName below still receives
        // the raw value, which may be null.
        var server = detail.Summary.ServerName ?? "desconhecido";
        // The content server key is a fixed game prefix followed by the slug of the server name,
        // so fights from the same server share one key.
        var request = new EncounterUploadRequest(AppVersion.Text, detail.Summary.TargetName, detail.Summary.StartedAt, detail.Summary.EndedAt, members, Game: "aion2", ContentServerKey: "aion2:" + ServerSlug(server), ServerDisplayName: detail.Summary.ServerName);
        // The upload result is returned to the caller unchanged, including failures reported by
        // the client.
        return await UploadClient.SendAsync(request, visibility);
    }

    /// <summary>
    /// Loads a locally saved fight into the main DPS window in history mode for review. Returns false when the fight
    /// produces no rows.
    /// </summary>
    public bool LoadFightHistoryIntoMeter(FightDetail detail)
    {
        // The row count is read after EnterHistoryMode runs, so it reflects whatever rows that
        // call left in _rows.
        EnterHistoryMode(detail);
        return _rows.Count > 0;
    }

    /// <summary>Opens the character passport window for the recognised Aion 2 client. No-op when the capture source has no recognised entity directory.</summary>
    public void OpenCharacter(Window owner)
    {
        // Matching the type both filters out a null source or entity list and binds the directory
        // the window needs.
        if (_source?.Entities is not Aion2EntityDirectory directory)
        {
            return;
        }

        // A window that is already loaded is brought forward instead of opening a second one.
        if (_characterWindow is { IsLoaded: true })
        {
            _characterWindow.Activate();
            return;
        }

        _characterWindow = new CharacterWindow(directory) { Owner = owner };
        // Clearing the field on close lets the next call build a new window. A window that was
        // created but never loaded also fails the IsLoaded test and is replaced.
        _characterWindow.Closed += (_, _) => _characterWindow = null;
        _characterWindow.Show();
    }

    /// <summary>The recognised Aion 2 entity directory (null when no recognised client is reading).</summary>
    public Aion2EntityDirectory? CharacterDirectory => _source?.Entities as Aion2EntityDirectory;

    /// <summary>
    /// Prefers the live local character. If there is none, it reads the stored character file and
    /// returns null when that has no usable name.
    /// </summary>
    public DiscordPresenceSnapshot? GetDiscordPresence()
    {
        var entities = _source?.Entities as Aion2EntityDirectory;
        var character = entities?.LocalCharacter;
        if (entities is not null && character is not null)
        {
            // The class comes from the directory's lookup by combat id first, then from the
            // class-code mapping, and otherwise is an empty string.
            var classDisplay = entities.ClassOf(character.CombatId) ?? Aion2SkillNames.ClassFromCode(character.ClassCode) ?? "";
            // A server id of zero or less gives an empty server name instead of a lookup.
            var server = character.ServerId > 0 ? Aion2Servers.NameOf(character.ServerId) : "";
            // A manually selected target takes precedence over the automatically chosen one.
            var currentTarget = _selectedTargetId ?? _automaticTargetId;
            string? bossActivity = null;
            // Boss activity is only filled when the current target resolves to a boss NPC id;
            // other targets leave it null.
            if (currentTarget is int targetEntityId && entities.BossNpcIdOf(targetEntityId) is int bossNpcId)
            {
                var targetName = ResolveLocalizedTargetName(targetEntityId);
                var boss = Aion2BossCatalog.Find(bossNpcId);
                // With a catalog entry, the non-blank parts are joined with " · ". For example, a
                // blank instance gives "ContentType · TargetName". Without an entry, only the
                // target name is used.
                bossActivity = boss is null
                    ? $"Enfrentando {targetName}"
                    : string.Join(" · ", new[] { boss.ContentTypeDisplay, boss.Instance, targetName }.Where(value => !string.IsNullOrWhiteSpace(value)));
            }

            return new DiscordPresenceSnapshot(
                character.Name,
                classDisplay,
                character.Level,
                server,
                bossActivity);
        }

        // This fallback reads the store from disk on every call; nothing is cached here.
        var stored = Aion2CharacterStore.Load(Aion2CharacterStore.DefaultPath);
        if (stored is null || string.IsNullOrWhiteSpace(stored.Name)) return null;
        var storedClass = Aion2SkillNames.ClassFromCode(stored.ClassCode) ?? "";
        // A stored character without a server id gets a fixed label instead of an empty string.
        var storedServer = stored.ServerId > 0 ? Aion2Servers.NameOf(stored.ServerId) : "No launcher A2 Overlay";
        return new DiscordPresenceSnapshot(stored.Name, storedClass, stored.Level, storedServer);
    }

    public void OpenPlayerDetails(PlayerRow row, Window owner)
    {
        ShowPlayerDetails(row, owner);
    }

    /// <summary>
    /// Each of these getters reads its store from disk on every call, so callers see the latest
    /// saved data.
    /// </summary>
    public IReadOnlyList<CharacterChecklistSnapshot> GetCharacterChecklistSnapshots()
    {
        return CharacterChecklistStore.LoadAll(CharacterChecklistStore.DefaultPath);
    }

    public IReadOnlyList<PetCollectionCharacterSnapshot> GetPetCollectionSnapshots()
    {
        return PetCollectionStore.LoadAll(PetCollectionStore.DefaultPath);
    }

    public IReadOnlyList<int> GetPinnedPetIds()
    {
        return PetCollectionStore.LoadPinned(PetCollectionStore.DefaultPath);
    }

    public IReadOnlyList<PetSessionState> GetPetSessions()
    {
        return _petSessionTracker.SnapshotAll();
    }

    public PetReadStatus GetPetReadStatus()
    {
        // All fields are read under the same lock, so the status is consistent with writers that
        // also take _petCollectionSync.
        lock (_petCollectionSync)
        {
            // The collection counts as available if it was restored from cache or the display
            // state currently holds at least one pet.
            return new PetReadStatus(
                _petCollectionRestoredFromCache || _petCollectionDisplayState.Pets.Count > 0,
                _petCollectionMigratedFromLegacyCache,
                _petSnapshotSeenThisSession,
                _lastPetSnapshotAtUtc,
                _petSoulGainSeenThisSession,
                _lastPetSoulGainAtUtc);
        }
    }

    public PetRadarState GetPetRadarState()
    {
        // The directory is captured once; the lambda below returns a null NPC id for every entity
        // when no recognised directory exists.
        var directory = _source?.Entities as Aion2EntityDirectory;
        PetCollectionState snapshot;
        lock (_petCollectionSync)
        {
            // Only the clone is taken inside the lock, so decoding and map lookups below run
            // without holding _petCollectionSync.
            snapshot = _petCollectionDisplayState.Clone();
        }

        var currentMapId = GetContentCounterSnapshot().CurrentMapId;
        return _petRadarDecoder.Snapshot(
            DateTime.UtcNow,
            entityId => directory?.NpcIdOf(entityId),
            snapshot.Pets,
            GetPinnedPetIds().ToHashSet(),
            currentMapId);
    }

    /// <summary>
    /// Writes the pin to the store first, so the event handlers and overlay refreshes that follow
    /// read the new pinned list from disk.
    /// </summary>
    public void SetPetPinned(int petId, bool pinned)
    {
        PetCollectionStore.SetPinned(PetCollectionStore.DefaultPath, petId, pinned);
        // The event is raised on the calling thread. The overlay refresh is queued on the
        // dispatcher and skipped once dispatcher shutdown has begun.
        PetCollectionChanged?.Invoke();
        if (!Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePetTrackerOverlay();
                UpdatePetProgressOverlay();
            });
        }
    }

    public event Action? PetCollectionChanged;

    /// <summary>Heading for the Contents tracker: the server-confirmed local character name, or "Aguardando personagem" when none is confirmed.</summary>
    private string CurrentContentCharacterName()
    {
        // Null and empty names both fall back to the waiting heading.
        var name = (_source?.Entities as Aion2EntityDirectory)?.ConfirmedLocalCharacterName;
        return name is { Length: > 0 } ? name : "Aguardando personagem";
    }

    private void ShowContentTrackerOverlay()
    {
        // Headless mode never creates overlay windows. A dismissed tracker stays hidden until the
        // control bar clears the flag.
        if (Headless || _contentTrackerDismissed) return;
        ContentCounterState snapshot;
        lock (_contentCounterSync)
        {
            // The overlay receives a copy, so later counter changes don't alter what it already
            // holds.
            snapshot = _contentCounterDisplayState.Clone();
        }

        if (_contentTrackerOverlay is null)
        {
            _contentTrackerOverlay = new ContentTrackerOverlayWindow(snapshot, CurrentContentCharacterName());
            // Dismissed, raised from the overlay's own UI, saves the closed preference. Closed
            // only drops the reference, so the next show constructs a new window.
            _contentTrackerOverlay.Dismissed += () =>
            {
                _contentTrackerDismissed = true;
                SaveContentOverlayOpenPreference(false);
                UpdateOverlayControlBarState();
            };
            _contentTrackerOverlay.Closed += (_, _) => { _contentTrackerOverlay = null; UpdateOverlayControlBarState(); };
        }
        else _contentTrackerOverlay.UpdateCounters(snapshot, CurrentContentCharacterName());

        // The reading status and pause state are pushed on every show, whether the window is new
        // or reused.
        _contentTrackerOverlay.UpdateReadingStatus(_contentCaptureState, _paused);
        _contentTrackerOverlay.ShowTracker(this);
    }

    private void ShowTimerOverlay()
    {
        if (Headless || _timerOverlayDismissed) return;
        if (_timerOverlay is null)
        {
            // The timer overlay gets a delegate rather than a snapshot, so it fetches field boss
            // data itself whenever it refreshes.
            _timerOverlay = new TimerOverlayWindow(GetFieldBossSnapshots);
            _timerOverlay.Dismissed += () =>
            {
                _timerOverlayDismissed = true;
                UpdateOverlayControlBarState();
            };
            _timerOverlay.Closed += (_, _) =>
            {
                _timerOverlay = null;
                UpdateOverlayControlBarState();
            };
        }
        _timerOverlay.ShowTimers();
    }

    private void ShowPetTrackerOverlay()
    {
        // Three gates apply before anything is created: headless mode, a dismissed tracker, or the
        // pet overlay being disabled in settings.
        if (Headless || _petTrackerDismissed || !_petOverlayEnabled) return;
        var content = GetContentCounterSnapshot();
        // When the radar must hide, an existing window is hidden but kept, and the dismissed flag
        // is untouched, so a later show restores it once the condition clears.
        if (PetRadarMustHide(content))
        {
            _petTrackerOverlay?.HideTracker();
            return;
        }

        if (_petTrackerOverlay is null)
        {
            _petTrackerOverlay = new PetTrackerOverlayWindow();
            _petTrackerOverlay.Dismissed += () =>
            {
                _petTrackerDismissed = true;
                SavePetOverlayOpenPreference(false);
                UpdateOverlayControlBarState();
            };
            // Pin toggles from the overlay go through SetPetPinned, which saves the pin and
            // refreshes both pet overlays.
            _petTrackerOverlay.PinChanged += SetPetPinned;
            _petTrackerOverlay.Closed += (_, _) =>
            {
                _petTrackerOverlay = null;
                UpdateOverlayControlBarState();
            };
        }

        UpdatePetTrackerOverlay();
        _petTrackerOverlay.ShowTracker();
    }

    private void UpdatePetTrackerOverlay()
    {
        // This does nothing until ShowPetTrackerOverlay has created the window.
        if (_petTrackerOverlay is null) return;
        if (PetRadarMustHide(GetContentCounterSnapshot()))
        {
            _petTrackerOverlay.HideTracker();
            return;
        }

        PetCollectionState snapshot;
        lock (_petCollectionSync)
        {
            snapshot = _petCollectionDisplayState.Clone();
        }

        var character = CurrentContentCharacterName();
        // The session is matched by the store key built from the heading name and the local server
        // id (0 when unknown), compared ordinally. The heading may be the waiting placeholder, and
        // a null session is passed when nothing matches.
        var session = _petSessionTracker.SnapshotAll().FirstOrDefault(item =>
            string.Equals(item.CharacterKey, PetCollectionStore.Key(character, (_source?.Entities as Aion2EntityDirectory)?.LocalCharacter?.ServerId ?? 0), StringComparison.Ordinal));
        // Every argument is fetched fresh. GetPetRadarState takes its own clone of the collection,
        // separate from the snapshot above.
        _petTrackerOverlay.UpdateState(
            character,
            snapshot,
            GetPinnedPetIds(),
            GetPetRadarState(),
            session,
            GetPetReadStatus(),
            _contentCaptureState,
            _paused);
    }

    private bool PetRadarMustHide(ContentCounterState content)
    {
        // An active group content session always hides the radar, whatever the map.
        if (_groupContentSessionActive) return true;
        // A null map id keeps the radar available. A known map id hides it at 600000 or above, so
        // 599999 shows and 600000 hides.
        return content.CurrentMapId is uint mapId && mapId >= 600000u;
    }

    private void ShowOverlayControlBar()
    {
        if (Headless) return;
        if (_overlayControlBar is null)
        {
            _overlayControlBar = new OverlayControlBarWindow();
            // Button presses on the bar are routed to ToggleControlledOverlay.
            _overlayControlBar.TargetToggled += ToggleControlledOverlay;
            _overlayControlBar.Closed += (_, _) => _overlayControlBar = null;
        }

        UpdateOverlayControlBarState();
        _overlayControlBar.ShowBar();
    }

    private void ToggleControlledOverlay(OverlayControlTarget target)
    {
        // Toggles are ignored while the overlay is not requested or the game window is not
        // focused, so no flags or preferences change while everything is hidden.
        if (!_overlayRequested || !_aionWindowActive) return;

        switch (target)
        {
            case OverlayControlTarget.Dps:
                // The DPS, checklist, PvP target and live map cases flip their dismissed flag. The
                // timer and pet progress cases derive it from current visibility instead.
                _dpsOverlayDismissed = !_dpsOverlayDismissed;
                if (_dpsOverlayDismissed)
                {
                    // The DPS overlay is this main window itself, so it is hidden directly rather
                    // than through a child window.
                    if (IsVisible) Hide();
                }
                else
                {
                    ShowDpsOverlayWindow();
                }
                // Each case saves the new open state right after changing it, so the choice
                // persists in settings.
                SaveDpsOverlayOpenPreference(!_dpsOverlayDismissed);
                break;
            case OverlayControlTarget.Checklist:
                _contentTrackerDismissed = !_contentTrackerDismissed;
                if (_contentTrackerDismissed)
                {
                    _contentTrackerOverlay?.HideTracker();
                }
                else
                {
                    ShowContentTrackerOverlay();
                }
                SaveContentOverlayOpenPreference(!_contentTrackerDismissed);
                break;
            case OverlayControlTarget.Timer:
                // A visible timer window becomes dismissed. A hidden or missing one is shown, so a
                // timer hidden for any reason comes back on the next press.
                _timerOverlayDismissed = _timerOverlay?.IsVisible == true;
                if (_timerOverlayDismissed) _timerOverlay?.HideTimers();
                else ShowTimerOverlay();
                SaveTimerOverlayOpenPreference(!_timerOverlayDismissed);
                break;
            case OverlayControlTarget.PvpTarget:
                _pvpTargetOverlayDismissed = !_pvpTargetOverlayDismissed;
                if (_pvpTargetOverlayDismissed)
                    _pvpTargetOverlay?.HideTarget();
                else
                    ShowPvpTargetOverlay();
                SavePvpTargetOverlayOpenPreference(!_pvpTargetOverlayDismissed);
                break;
            case OverlayControlTarget.PetProgress:
                // Pet progress uses the same visibility-based rule as the timer.
                _petProgressOverlayDismissed = _petProgressOverlay?.IsVisible == true;
                if (_petProgressOverlayDismissed) _petProgressOverlay?.HideTracker();
                else ShowPetProgressOverlay();
                SavePetProgressOverlayOpenPreference(!_petProgressOverlayDismissed);
                break;
            case OverlayControlTarget.LiveMap:
                _petTrackerDismissed = !_petTrackerDismissed;
                if (_petTrackerDismissed)
                    _petTrackerOverlay?.HideTracker();
                else
                    ShowPetTrackerOverlay();
                SavePetOverlayOpenPreference(!_petTrackerDismissed);
                break;
        }
        // After any toggle, the resurrection stone overlay is re-evaluated and the bar is
        // refreshed to show the new flags.
        UpdateResurrectionStoneOverlay();
        UpdateOverlayControlBarState();
    }

    /// <summary>
    /// Each Save*Preference method loads the whole settings file, changes one field and saves it,
    /// so the other settings keep their stored values.
    /// </summary>
    private static void SavePetOverlayOpenPreference(bool open)
    {
        var settings = MeterSettings.Load();
        settings.PetOverlayOpen = open;
        settings.Save();
    }

    private static void SaveDpsOverlayOpenPreference(bool open)
    {
        var settings = MeterSettings.Load();
        settings.DpsOverlayOpen = open;
        settings.Save();
    }

    private static void SaveContentOverlayOpenPreference(bool open)
    {
        var settings = MeterSettings.Load();
        settings.ContentOverlayOpen = open;
        settings.Save();
    }

    private static void SaveTimerOverlayOpenPreference(bool open)
    {
        var settings = MeterSettings.Load();
        settings.TimerOverlayOpen = open;
        settings.Save();
    }
    private void ShowDpsOverlayWindow()
    {
        // The window is shown only in Hide UI mode, with the overlay requested, the game focused
        // and the DPS overlay not dismissed.
        if (_dpsOverlayDismissed || !_overlayRequested || !_aionWindowActive || !_hideUiActive) return;

        if (!IsVisible) Show();
        WindowState = WindowState.Normal;
        // Topmost placement is re-applied through the native handle on every show.
        NativeOverlay.KeepOnTop(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    private void UpdateOverlayControlBarState()
    {
        if (_overlayControlBar is null) return;
        // The pet button's availability is computed separately from its dismissed flag, using the
        // same hide rule as the radar.
        var petOverlayAvailable = _petOverlayEnabled && !PetRadarMustHide(GetContentCounterSnapshot());
        // The open states passed here are the negations of the dismissed flags, followed by
        // frame-rate metrics. Ping is null when there is no capture source.
        _overlayControlBar.UpdateState(
            !_dpsOverlayDismissed,
            !_contentTrackerDismissed,
            !_timerOverlayDismissed,
            !_pvpTargetOverlayDismissed,
            !_petProgressOverlayDismissed,
            !_petTrackerDismissed,
            petOverlayAvailable,
            _frameRateMonitor.CurrentFps,
            _source?.CurrentPingMs,
            _frameRateMonitor.CurrentCpuPercent,
            _frameRateMonitor.CurrentGpuPercent);
    }

    /// <summary>
    /// This overload only projects the room's members to their names.
    /// </summary>
    internal static bool HasGroupCombatStarted(Aion2GroupRoom room, IReadOnlyList<DamageEvent> damage, IEntityDirectory directory)
        => HasGroupCombatStarted(room.Members.Select(member => member.Name), damage, directory);

    internal static bool HasGroupCombatStarted(IEnumerable<string> memberNames, IReadOnlyList<DamageEvent> damage, IEntityDirectory directory)
    {
        // An empty damage list means combat has not started.
        if (damage.Count == 0) return false;

        // Names are trimmed, blanks are dropped and matching ignores case, so " Ana " in the room
        // matches "ana" from the directory.
        var members = memberNames
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in damage)
        {
            // Heals and non-positive amounts are skipped, so only real damage can signal a start.
            if (entry.IsHeal || entry.Amount <= 0) continue;
            // Any damage dealt or taken by the local player counts, even if the local player is
            // not listed as a member.
            if (directory.IsLocalPlayer(entry.SourceObjectId) || directory.IsLocalPlayer(entry.TargetObjectId))
                return true;

            var source = directory.NameFor(entry.SourceObjectId);
            var target = directory.NameFor(entry.TargetObjectId);
            // Otherwise, a room member on either side of a damage event counts.
            if ((source is not null && members.Contains(source)) || (target is not null && members.Contains(target)))
                return true;
        }

        return false;
    }

    internal static bool HasGroupContentStarted(Aion2GroupRoom room, IReadOnlyList<DamageEvent> damage, Aion2EntityDirectory directory, DateTime roomOpenedAtUtc)
    {
        // A room that is no longer forming is treated as already started.
        if (!room.IsForming) return true;
        // Both timestamps are normalised to UTC before comparison; ToUniversalTime treats an
        // Unspecified kind as local time.
        var openedAt = roomOpenedAtUtc.Kind == DateTimeKind.Utc ? roomOpenedAtUtc : roomOpenedAtUtc.ToUniversalTime();
        var local = directory.LocalCharacter;
        // A local character restored from storage is ignored. A non-restored one received after
        // the room opened counts as the content having started.
        if (local is not null && !local.Restored)
        {
            var receivedAt = local.ReceivedAt.Kind == DateTimeKind.Utc ? local.ReceivedAt : local.ReceivedAt.ToUniversalTime();
            if (receivedAt > openedAt) return true;
        }
        // Otherwise, any known boss whose catalog entry matches the room's dungeon id or its
        // dungeon name (ignoring case) signals a start, and group combat is the last check.
        return directory.KnownBosses().Any(known =>
        {
            var boss = Aion2BossCatalog.Find(known.Npc);
            return boss is not null && (boss.DungeonId == room.DungeonId
                || string.Equals(boss.Instance, room.DungeonName, StringComparison.OrdinalIgnoreCase));
        }) || HasGroupCombatStarted(room, damage, directory);
    }

    public void ShowOverlayOnly()
    {
        // The request is recorded before any check, so a later window activation can restore the
        // overlays.
        _overlayRequested = true;

        // While the game is not focused, everything is hidden; SetAionWindowActive restores the
        // overlays on activation.
        if (!_aionWindowActive)
        {
            HideOverlayWindows();
            return;
        }

        // Already in Hide UI mode, so the selected overlays only need to be shown again.
        if (_hideUiActive)
        {
            RestoreSelectedOverlayWindows();
            return;
        }

        // The window is shown at zero opacity and Hide UI is applied at Loaded priority, so normal
        // mode never appears on screen before the switch.
        if (!IsVisible)
        {
            Opacity = 0;
            Show();
            Dispatcher.BeginInvoke(() =>
            {
                SetHideUi();
                // Stay invisible until Hide UI has been applied.
                Opacity = 1;
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            // Already visible but not in Hide UI mode, so the switch happens immediately.
            SetHideUi();
        }
    }

    /// <summary>
    /// Shows the selected overlay windows when the overlay is requested and the game
    /// window is active, entering Hide UI first when it is not active yet.
    /// </summary>
    private void RestoreSelectedOverlayWindows()
    {
        // Uses the same two gates as ShouldRenderOverlay.
        if (!_overlayRequested || !_aionWindowActive) return;
        // Outside Hide UI mode, this call only enters that mode and returns without showing the
        // other overlays.
        if (!_hideUiActive)
        {
            if (!IsVisible)
            {
                Opacity = 0;
                Show();
                Dispatcher.BeginInvoke(() =>
                {
                    SetHideUi();
                    Opacity = 1;
                }, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }
            SetHideUi();
            return;
        }
        // Each Show method applies its own dismissed and availability checks. The control bar is
        // shown last and its state refreshed after all other windows.
        ShowDpsOverlayWindow();
        ShowContentTrackerOverlay();
        ShowTimerOverlay();
        ShowPvpTargetOverlay();
        ShowPetProgressOverlay();
        ShowPetTrackerOverlay();
        UpdateGroupLobbyOverlay(null);
        UpdateResurrectionStoneOverlay();
        ShowOverlayControlBar();
        UpdateOverlayControlBarState();
    }

    /// <summary>
    /// User-initiated tray/hotkey show-or-hide. Shows the overlay when it is not fully
    /// visible; only hides through this path when every active control-bar window is shown.
    /// </summary>
    public void ToggleOverlayVisibility()
    {
        // True only when the overlay is requested, Hide UI is on, the control bar is visible, and
        // every overlay is either dismissed or visible. Pet overlays are exempt when disabled, and
        // the radar is also exempt while it must hide. For example, a timer that is not dismissed
        // but whose window is hidden makes this false, so the press shows instead of hides.
        var allActiveOverlaysVisible = _overlayRequested
            && _hideUiActive
            && (_dpsOverlayDismissed || IsVisible)
            && (_contentTrackerDismissed || _contentTrackerOverlay?.IsVisible == true)
            && (_timerOverlayDismissed || _timerOverlay?.IsVisible == true)
            && (!_petOverlayEnabled || _petProgressOverlayDismissed || _petProgressOverlay?.IsVisible == true)
            && (!_petOverlayEnabled || PetRadarMustHide(GetContentCounterSnapshot()) || _petTrackerDismissed || _petTrackerOverlay?.IsVisible == true)
            && _overlayControlBar?.IsVisible == true;
        if (!allActiveOverlaysVisible)
        {
            ShowOverlayOnly();
        }
        else
        {
            HideOverlay();
        }
    }

    public void HideOverlay()
    {
        // Clearing the request stops a later window activation from restoring the overlays.
        _overlayRequested = false;
        HideOverlayWindows();
    }

    private void HideOverlayWindows()
    {
        // Windows are only hidden, not closed, and dismissed flags are untouched, so a restore
        // brings back the same selection.
        if (IsVisible) Hide();
        _contentTrackerOverlay?.HideTracker();
        _timerOverlay?.HideTimers();
        _pvpTargetOverlay?.HideTarget();
        HideResurrectionStoneOverlay();
        _petProgressOverlay?.HideTracker();
        _petTrackerOverlay?.HideTracker();
        _groupLobbyOverlay?.HideLobby();
        _overlayControlBar?.HideBar();
    }

    /// <summary>
    /// Tracks the recognised Aion 2 window state. Whenever another window is focused,
    /// every overlay is hidden; the selected overlays are restored on the next activation.
    /// Idempotent so repeated foreground polls do not restack already-visible overlays.
    /// </summary>
    public void SetAionWindowActive(bool active)
    {
        // Repeated polls with an unchanged state return here, so visible overlays are not shown
        // again.
        if (_aionWindowActive == active)
        {
            return;
        }

        _aionWindowActive = active;
        // Overlays render only when they are both requested and the game window is active.
        if (ShouldRenderOverlay(_overlayRequested, active))
        {
            RestoreSelectedOverlayWindows();
        }
        else
        {
            HideOverlayWindows();
        }
    }

    internal static bool ShouldRenderOverlay(bool requested, bool aionWindowActive) => requested && aionWindowActive;

    /// <summary>True when the transparent game overlay (Hide UI mode) is currently displayed.</summary>
    public bool IsOverlayVisible => IsVisible && _hideUiActive;

    private void OnHotkeyPressed(HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.ToggleHideUi:
                SetHideUi();
                break;
            case HotkeyAction.ToggleOverlayLock:
                ToggleOverlayLock();
                break;
            case HotkeyAction.TogglePause:
                SetPaused(!_paused);
                break;
            case HotkeyAction.CopyDamageRanking:
                CopyChatLineChunk(BuildDmgRankingText(), "No damage has been recorded yet.");
                break;
            case HotkeyAction.ClearDamage:
                ClearDamageData(true, false);
                break;
            case HotkeyAction.NextMode:
                NextMode();
                break;
            case HotkeyAction.UploadBoss:
                // The upload hotkey reuses the button click handler, with this window as sender
                // and new event arguments.
                OnUploadCurrentBossClicked(this, new RoutedEventArgs());
                break;
        }
    }

    private void ApplyHotkeys(MeterSettings settings)
    {
        // Without a hotkey manager, no bindings are applied.
        if (_hotkeys is null) return;
        // Each binding is parsed from its settings string and the whole map is handed to the
        // manager at once, which returns the bindings it could not register.
        var conflicts = _hotkeys.Apply(new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.TogglePause] = HotkeyBinding.Parse(settings.HotkeyPause),
            [HotkeyAction.ToggleOverlayLock] = HotkeyBinding.Parse(settings.HotkeyOverlayLock),
            [HotkeyAction.CopyDamageRanking] = HotkeyBinding.Parse(settings.HotkeyCopyDamage),
            [HotkeyAction.ClearDamage] = HotkeyBinding.Parse(settings.HotkeyClear),
            [HotkeyAction.UploadBoss] = HotkeyBinding.Parse(settings.HotkeyUploadBoss),
            [HotkeyAction.NextMode] = HotkeyBinding.Parse(settings.HotkeyMode),
        });
        // Conflicts are reported as one comma-separated list through the upload status text.
        if (conflicts.Count > 0)
            ShowUploadStatus("Hotkey already in use by another program: " + string.Join(", ", conflicts));
    }
}
