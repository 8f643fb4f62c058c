/*
 * Runs the packet-capture session behind the main window and routes each observed frame to several
 * decoders whose results are saved per character and shown in overlays. StartCapture clears the
 * pet, content-counter and map state, builds a packet source and subscribes to its events, then
 * restarts the poll timer. For each frame, OnContentCounterFrameObserved feeds field-boss,
 * pet-radar, pet-collection and content-counter decoders, each under its own lock. Data seen
 * before the local character is confirmed is held under a pending-identity flag. Later, the
 * CharacterChanged handler calls the Bind* methods, which move that held data to the new character
 * or load what was stored for it. UI work is queued through Dispatcher.BeginInvoke, and the public
 * methods at the end apply settings, modes and fight-history requests.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.Diagnostics;
using AionDPS.History;
using AionDPS.Upload;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops the poll timer before tearing anything down and starts it again only as the last step,
    /// after the new source and its handlers are wired. Each reset below runs under the same lock
    /// that the frame handler uses for that state.
    /// </summary>
    private void StartCapture(MeterSettings settings)
    {
        _pollTimer.Stop();
        // Disposes any current source and unhooks its frame handler, leaving the reading status
        // Idle, before the shared session state is cleared.
        ReplaceSource(null);
        lock (_petCollectionSync)
        {
            _petSnapshotSeenThisSession = false;
            _petSoulGainSeenThisSession = false;
            _lastPetSnapshotAtUtc = null;
            _lastPetSoulGainAtUtc = null;
        }
        lock (_contentCounterSync)
        {
            // The fresh decoder starts unbound and not pending; the first counter frame seen
            // before a confirmed identity sets the pending flag itself.
            _contentCounterDecoder = new();
            _pendingContentCounterIdentity = false;
        }
        ResetLiveMapSignal();
        _petRadarDecoder.Reset();

        DiagnosticLog.Enabled = settings.DebugLogging;
        // A null path turns off raw packet saving.
        string? packetPath = settings.SaveRawPackets ? DiagnosticLog.NewPacketPath() : null;
        var source = new Aion2.Aion2PacketCombatSource(
            Aion2.Protocol.Aion2Protocol.Load(),
            settings.CaptureAdapterId,
            settings.Aion2CharacterName,
            Aion2.Aion2CharacterStore.DefaultPath,
            packetPath);
        DiagnosticLog.Write("captura",
            $"Iniciando; adaptador={settings.CaptureAdapterId ?? "automático"}; pacotes={packetPath ?? "desligado"}");
        // Settings are reloaded from disk instead of reusing the settings parameter, so only the
        // name changes in the saved file; the write is skipped when the stored name already
        // matches under ordinal, case-sensitive comparison.
        source.LocalNameLearned += learned =>
        {
            var saved = MeterSettings.Load();
            if (!string.Equals(saved.Aion2CharacterName, learned, StringComparison.Ordinal))
            {
                saved.Aion2CharacterName = learned;
                saved.Save();
            }
        };
        ReplaceSource(source);
        // Binding runs on the thread that raises the event, and the UI refresh is queued
        // afterwards; the damage and group state is reset only when the binding reports a switch
        // between two different known characters.
        if (source.Entities is Aion2.Aion2EntityDirectory entityDirectory)
            entityDirectory.CharacterChanged += character =>
            {
                bool characterSwitched = BindContentCountersToCharacter(character);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (characterSwitched) ResetForCharacterSwitch();
                    RefreshRows();
                    RefreshUploadAvailability();
                    ScheduleOwnProfileUpload();
                    var contentState = GetContentCounterSnapshot();
                    _contentTrackerOverlay?.UpdateCounters(contentState, CurrentContentCharacterName());
                    UpdatePetTrackerOverlay();
                    UpdatePetProgressOverlay();
                }));
            };
        _pollTimer.Start();
    }

    /// <summary>
    /// The frame handler is removed from the old source before it is disposed, and StatusChanged is
    /// attached to the new source before Start so that its first status reaches
    /// OnSourceStatusChanged.
    /// </summary>
    private void ReplaceSource(ICombatSource? source)
    {
        if (_source is Aion2.Aion2PacketCombatSource previousPacketSource)
            previousPacketSource.FrameObserved -= OnContentCounterFrameObserved;
        _source?.Dispose();
        _source = source;
        // With no source there is nothing to start; the overlay just shows Idle together with the
        // current pause state.
        if (source is null)
        {
            _contentCaptureState = SourceState.Idle;
            _contentTrackerOverlay?.UpdateReadingStatus(_contentCaptureState, _paused);
            return;
        }
        if (source is Aion2.Aion2PacketCombatSource packetSource)
            packetSource.FrameObserved += OnContentCounterFrameObserved;
        source.StatusChanged += OnSourceStatusChanged;
        source.Start();
    }

    /// <summary>
    /// Steps run in a fixed order: inventory, selection-boundary reset, field bosses, pet radar,
    /// pet collection, content counters, then saves and UI. The reset comes first so that data in
    /// the same frame is not credited to the previous character. File saves for this frame happen
    /// after the locks are released, and they work on copies taken inside the locks.
    /// </summary>
    private void OnContentCounterFrameObserved(Aion2.Protocol.Aion2ObservedFrame frame)
    {
        ObserveResurrectionStoneInventory(frame);
        // A roster frame of at least 256 bytes means the player is back at character selection, so
        // counters and field-boss snapshots are dropped and both identities are marked pending.
        if (IsCharacterSelectionBoundary(frame))
        {
            ResetLiveMapSignal();
            lock (_contentCounterSync)
            {
                _contentCounterDecoder = new Aion2.Research.ContentCounterDecoder();
                _pendingContentCounterIdentity = true;
                _lastContentCounterObservedAtUtc = null;
            }
            lock (_fieldBossSync)
            {
                _fieldBossDecoder.ReplaceSnapshots(Array.Empty<Aion2.Research.FieldBossSnapshot>());
                _activeFieldBossServerId = 0;
                _pendingFieldBossIdentity = true;
            }
        }
        // Stays null when the source is not a packet source; the -1 player id and the null checks
        // below cover that case.
        var entities = _source?.Entities as Aion2.Aion2EntityDirectory;
        IReadOnlyList<Aion2.Research.FieldBossSnapshot>? fieldBossSnapshots = null;
        lock (_fieldBossSync)
        {
            // The snapshots are deep-copied, entries included, while the lock is held, so the save
            // below works on a stable copy.
            if (_fieldBossDecoder.Accept(frame))
            {
                ObserveLiveMap(_fieldBossDecoder.Snapshot.MapId, _fieldBossDecoder.Snapshot.ObservedAtUtc);
                fieldBossSnapshots = _fieldBossDecoder.Snapshots
                    .Select(snapshot => new Aion2.Research.FieldBossSnapshot(
                        snapshot.MapId,
                        snapshot.ObservedAtUtc,
                        snapshot.Entries.ToArray()))
                    .ToArray();
            }
        }
        if (fieldBossSnapshots is not null)
        {
            // With no confirmed name the server is 0 while pending, otherwise the last bound
            // server. With a confirmed name it is the local character's server. Example:
            // unconfirmed, not pending, bound server 7 gives 7. Confirmed with no LocalCharacter
            // gives 0, so the flag goes pending and the snapshots stay in the decoder for
            // BindFieldBossesToServer to save later.
            int activeServerId = (string.IsNullOrWhiteSpace(entities?.ConfirmedLocalCharacterName)
                ? _pendingFieldBossIdentity ? 0 : _activeFieldBossServerId
                : entities?.LocalCharacter?.ServerId ?? 0);
            if (activeServerId > 0)
            {
                _activeFieldBossServerId = activeServerId;
                _pendingFieldBossIdentity = false;
                Aion2.Research.FieldBossStore.Save(Aion2.Research.FieldBossStore.DefaultPath, activeServerId, fieldBossSnapshots);
            }
            else _pendingFieldBossIdentity = true;
        }
        // The && short-circuit means every frame still reaches the radar decoder; only
        // notifications are throttled. Example: updates at 0 ms and 300 ms send one notification,
        // and a further update at 600 ms sends another.
        bool petRadarUpdated = _petRadarDecoder.Accept(frame, entities?.LocalPlayerId ?? -1)
            && DateTime.UtcNow - _lastPetRadarNotificationAtUtc >= TimeSpan.FromMilliseconds(500);
        if (petRadarUpdated)
        {
            _lastPetRadarNotificationAtUtc = DateTime.UtcNow;
            PetCollectionChanged?.Invoke();
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(() =>
                {
                    UpdatePetTrackerOverlay();
                    UpdatePetProgressOverlay();
                });
        }
        Aion2.Pets.PetCollectionState? petCollectionState = null;
        IReadOnlyList<Aion2.Pets.PetSoulGain> petSoulGains = Array.Empty<Aion2.Pets.PetSoulGain>();
        bool petCollectionUpdated;
        lock (_petCollectionSync)
        {
            // The decoder state is cloned twice: once into the display state and once for use
            // outside the lock. Only the collection opcode and the soul-gain opcode set their
            // session flags; any other accepted opcode updates only the observed time.
            petCollectionUpdated = _petCollectionDecoder.Accept(frame, entities?.LocalPlayerId ?? -1);
            if (petCollectionUpdated)
            {
                _petCollectionDisplayState = _petCollectionDecoder.State.Clone();
                DateTime capturedAtUtc = frame.Timestamp.ToUniversalTime();
                _lastPetCollectionObservedAtUtc = capturedAtUtc;
                if (frame.Opcode == Aion2.Pets.PetCollectionDecoder.CollectionOpcode)
                {
                    _petSnapshotSeenThisSession = true;
                    _lastPetSnapshotAtUtc = capturedAtUtc;
                }
                else if (frame.Opcode == Aion2.Pets.PetCollectionDecoder.SoulGainOpcode)
                {
                    _petSoulGainSeenThisSession = true;
                    _lastPetSoulGainAtUtc = capturedAtUtc;
                }
                petSoulGains = _petCollectionDecoder.LastSoulGains.ToArray();
                petCollectionState = _petCollectionDisplayState.Clone();
            }
        }
        if (petCollectionUpdated && petCollectionState is not null)
        {
            bool identityConfirmed = false;
            // Data is saved and tracked only when LocalCharacter exists and its name is confirmed.
            // Otherwise the pending flag lets BindPetCollectionToCharacter move the held display
            // state to the character once identity arrives.
            if (_source?.Entities is Aion2.Aion2EntityDirectory petEntities
                && petEntities.LocalCharacter is { } observedCharacter
                && !string.IsNullOrWhiteSpace(petEntities.ConfirmedLocalCharacterName))
            {
                // The time is read again outside the lock and falls back to the current time if it
                // has been cleared since.
                DateTime capturedAtUtc = _lastPetCollectionObservedAtUtc ?? DateTime.UtcNow;
                Aion2.Pets.PetCollectionStore.Upsert(
                    Aion2.Pets.PetCollectionStore.DefaultPath,
                    observedCharacter,
                    petCollectionState,
                    capturedAtUtc);
                _activePetCharacterKey = Aion2.Pets.PetCollectionStore.Key(
                    observedCharacter.Name,
                    observedCharacter.ServerId);
                // Frames that carry soul gains go to ObserveGains together with the gains; all
                // other updates pass only the collection state.
                if (petSoulGains.Count > 0)
                    _petSessionTracker.ObserveGains(
                        _activePetCharacterKey,
                        petSoulGains,
                        petCollectionState,
                        capturedAtUtc);
                else
                    _petSessionTracker.Observe(
                        _activePetCharacterKey,
                        petCollectionState,
                        capturedAtUtc);
                identityConfirmed = true;
            }
            _pendingPetCollectionIdentity = !identityConfirmed;
            PetCollectionChanged?.Invoke();
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(() =>
                {
                    UpdatePetTrackerOverlay();
                    UpdatePetProgressOverlay();
                });
        }
        Aion2.Research.ContentCounterState? snapshot = null;
        bool counterUpdated = false;
        var activeCharacter = entities?.LocalCharacter;
        // A key exists only when LocalCharacter is set and its name is confirmed;
        // CanBindContentCounters depends on that.
        string? confirmedCharacterKey = activeCharacter is not null && !string.IsNullOrWhiteSpace(entities?.ConfirmedLocalCharacterName)
            ? Aion2.Research.CharacterChecklistStore.Key(activeCharacter.Name, activeCharacter.ServerId)
            : null;
        uint? currentMapId;
        lock (_contentCounterSync)
        {
            // A parseable 0x0B61 snapshot starts a fresh decoder, so its values replace the
            // accumulated ones. It is held for the next character if a selection boundary is
            // pending or there is no confirmed key. Example: not pending with a confirmed key
            // gives hold = false.
            if (IsContentCounterSnapshotBoundary(frame))
            {
                bool holdForNextCharacter = ShouldHoldContentSnapshotForNextCharacter(
                    _pendingContentCounterIdentity,
                    confirmedCharacterKey);
                _contentCounterDecoder = new Aion2.Research.ContentCounterDecoder();
                _pendingContentCounterIdentity = holdForNextCharacter;
                _lastContentCounterObservedAtUtc = null;
            }
            if (_contentCounterDecoder.Accept(frame))
            {
                // Only the field-boss opcode and 0x0240 are treated as a map signal from the
                // counter decoder.
                if (frame.Opcode is Aion2.Research.FieldBossDecoder.Opcode or 0x0240)
                    ObserveLiveMap(_contentCounterDecoder.State.CurrentMapId, frame.Timestamp);
                _lastContentCounterObservedAtUtc = frame.Timestamp.ToUniversalTime();
                // When binding is not allowed the decoder keeps its state and the flag goes
                // pending. BindContentCountersToCharacter later merges that held state into the
                // character it binds.
                if (CanBindContentCounters(_activeContentCharacterKey, confirmedCharacterKey, _pendingContentCounterIdentity))
                {
                    _contentCounterDisplayState.ApplyKnownFrom(_contentCounterDecoder.State);
                    snapshot = _contentCounterDisplayState.Clone();
                    counterUpdated = true;
                }
                else _pendingContentCounterIdentity = true;
            }
            // Falls back to the displayed map when the decoder has none yet; the pet sighting
            // store uses this value.
            currentMapId = _contentCounterDecoder.State.CurrentMapId ?? _contentCounterDisplayState.CurrentMapId;
        }
        if (petRadarUpdated)
        {
            var radarState = GetPetRadarState();
            Aion2.Pets.PetSightingStore.Observe(Aion2.Pets.PetSightingStore.DefaultPath, currentMapId, radarState.Monsters);
        }
        // Nothing is saved or shown unless a bound update happened, a character is known and the
        // dispatcher is not shutting down.
        if (!counterUpdated || snapshot is null || activeCharacter is null || Dispatcher.HasShutdownStarted)
            return;
        DateTime observedAtUtc = _lastContentCounterObservedAtUtc ?? DateTime.UtcNow;
        Aion2.Research.ContentCounterStore.Save(
            Aion2.Research.ContentCounterStore.DefaultPath,
            snapshot,
            observedAtUtc);
        // The same observation time is passed for both timestamp arguments.
        Aion2.Research.CharacterChecklistStore.Upsert(
            Aion2.Research.CharacterChecklistStore.DefaultPath,
            activeCharacter,
            snapshot,
            observedAtUtc,
            observedAtUtc);
        Dispatcher.BeginInvoke(() => _contentTrackerOverlay?.UpdateCounters(
            snapshot,
            CurrentContentCharacterName()));
    }

    /// <summary>
    /// A pure predicate so that boundary detection can be tested without a live source.
    /// </summary>
    internal static bool IsCharacterSelectionBoundary(Aion2.Protocol.Aion2ObservedFrame frame) =>
        frame.Opcode == CharacterSelectionRosterOpcode
        && frame.Data.Length >= 256;

    /// <summary>
    /// The snapshot is parsed from the payload after its first two bytes, and the parsed value is
    /// thrown away; only success matters.
    /// </summary>
    internal static bool IsContentCounterSnapshotBoundary(Aion2.Protocol.Aion2ObservedFrame frame) =>
        frame.Opcode == 0x0B61
        && frame.Data.Length > 2
        && Aion2.Research.ContentCounterDecoder.TryReadCounterSnapshot(
            frame.Data.AsSpan(2),
            out _);

    /// <summary>
    /// The null check on the confirmed key stops two null keys from matching. Example: active "A",
    /// confirmed "A", not pending gives true. A null confirmed key gives false even when the active
    /// key is also null.
    /// </summary>
    internal static bool CanBindContentCounters(
        string? activeCharacterKey,
        string? confirmedCharacterKey,
        bool pendingIdentity) =>
        !pendingIdentity
        && confirmedCharacterKey is not null
        && string.Equals(activeCharacterKey, confirmedCharacterKey, StringComparison.Ordinal);

    internal static bool ShouldHoldContentSnapshotForNextCharacter(
        bool characterSelectionBoundaryPending,
        string? confirmedCharacterKey) =>
        characterSelectionBoundaryPending || confirmedCharacterKey is null;

    /// <summary>
    /// Returns true only for a change from one known key to a different one; the first bind from a
    /// null key returns false. A stale notification returns false before any store, field-boss or
    /// pet binding runs.
    /// </summary>
    private bool BindContentCountersToCharacter(Aion2.Aion2CharacterInfo character)
    {
        lock (_contentCounterSync)
        {
            if (IsStaleContentIdentityNotification(
                    _pendingContentCounterIdentity,
                    _lastContentCounterObservedAtUtc,
                    character.ReceivedAt))
                return false;
        }
        string key = Aion2.Research.CharacterChecklistStore.Key(
            character.Name,
            character.ServerId);
        Aion2.Research.ContentCounterState boundState;
        bool characterChanged;
        lock (_contentCounterSync)
        {
            bool keyChanged = !string.Equals(_activeContentCharacterKey, key, StringComparison.Ordinal);
            characterChanged = _activeContentCharacterKey is not null && keyChanged;
            // Same character with nothing pending: the display state carries over unchanged.
            if (!keyChanged && !_pendingContentCounterIdentity)
                boundState = _contentCounterDisplayState.Clone();
            else
            {
                bool hasPendingSnapshot = _pendingContentCounterIdentity;
                var stored = Aion2.Research.CharacterChecklistStore.Find(
                    Aion2.Research.CharacterChecklistStore.DefaultPath,
                    character.Name,
                    character.ServerId);
                // A new key starts from that character's stored counters, or an empty state. The
                // same key with held data starts from the current display state.
                boundState = keyChanged
                    ? stored?.Counters.Clone() ?? new Aion2.Research.ContentCounterState()
                    : _contentCounterDisplayState.Clone();
                // Held decoder data is merged in and the decoder is kept. Otherwise a fresh
                // decoder prevents partial data from the previous character from leaking in, and
                // the last-seen time comes from the store.
                if (hasPendingSnapshot)
                {
                    boundState.ApplyKnownFrom(_contentCounterDecoder.State);
                    _pendingContentCounterIdentity = false;
                }
                else _contentCounterDecoder = new Aion2.Research.ContentCounterDecoder();
                _contentCounterDisplayState = boundState.Clone();
                _activeContentCharacterKey = key;
                if (!hasPendingSnapshot)
                    _lastContentCounterObservedAtUtc = stored?.LastCapturedAtUtc;
            }
        }
        // These saves run after the lock is released, using the bound state and the last observed
        // time as they are at that point.
        Aion2.Research.CharacterChecklistStore.Upsert(
            Aion2.Research.CharacterChecklistStore.DefaultPath,
            character,
            boundState,
            DateTime.UtcNow,
            _lastContentCounterObservedAtUtc);
        Aion2.Research.ContentCounterStore.Save(
            Aion2.Research.ContentCounterStore.DefaultPath,
            boundState,
            _lastContentCounterObservedAtUtc ?? DateTime.UtcNow);
        BindFieldBossesToServer(character.ServerId);
        BindPetCollectionToCharacter(character);
        return characterChanged;
    }

    /// <summary>
    /// A character notification received before the held snapshot was observed refers to an earlier
    /// character. Example: snapshot seen at 10:00:05 and character received at 10:00:02 is stale;
    /// received at 10:00:06 is not. Both times are converted to UTC before they are compared.
    /// </summary>
    internal static bool IsStaleContentIdentityNotification(
        bool pendingIdentity,
        DateTime? pendingSnapshotObservedAtUtc,
        DateTime characterReceivedAt) =>
        pendingIdentity
        && pendingSnapshotObservedAtUtc is { } pendingObservedAt
        && characterReceivedAt.ToUniversalTime() < pendingObservedAt.ToUniversalTime();

    /// <summary>
    /// Non-positive server ids are ignored. Held snapshots with no bound server are saved under
    /// this server. A different server loads its own stored snapshots. The same server keeps the
    /// decoder as it is.
    /// </summary>
    private void BindFieldBossesToServer(int serverId)
    {
        if (serverId <= 0) return;
        IReadOnlyList<Aion2.Research.FieldBossSnapshot>? snapshotsToSave = null;
        lock (_fieldBossSync)
        {
            if (_pendingFieldBossIdentity && _activeFieldBossServerId <= 0
                && _fieldBossDecoder.Snapshots.Count > 0)
            {
                snapshotsToSave = _fieldBossDecoder.Snapshots
                    .Select(snapshot => new Aion2.Research.FieldBossSnapshot(
                        snapshot.MapId,
                        snapshot.ObservedAtUtc,
                        snapshot.Entries.ToArray()))
                    .ToArray();
                _pendingFieldBossIdentity = false;
            }
            else if (_activeFieldBossServerId != serverId)
            {
                _fieldBossDecoder.ReplaceSnapshots(Aion2.Research.FieldBossStore.Load(
                    Aion2.Research.FieldBossStore.DefaultPath,
                    serverId));
            }
            _activeFieldBossServerId = serverId;
        }
        if (snapshotsToSave is not null)
            Aion2.Research.FieldBossStore.Save(Aion2.Research.FieldBossStore.DefaultPath, serverId, snapshotsToSave);
    }

    /// <summary>
    /// Held pets seen before identity are moved to this character, keeping the decoder and session
    /// flags. A different character loads its stored collection, seeds a new decoder with it and
    /// clears the session flags. Otherwise the state is kept. Only non-empty collections are saved,
    /// and only moved data is passed to the session tracker. PetCollectionChanged is raised in
    /// every case.
    /// </summary>
    private void BindPetCollectionToCharacter(Aion2.Aion2CharacterInfo character)
    {
        var key = Aion2.Pets.PetCollectionStore.Key(character.Name, character.ServerId);
        Aion2.Pets.PetCollectionState collection;
        DateTime? capturedAt;
        bool characterChanged;
        bool migratePendingIdentity = false;
        lock (_petCollectionSync)
        {
            characterChanged = !string.Equals(_activePetCharacterKey, key, StringComparison.Ordinal);
            if (_pendingPetCollectionIdentity && _petCollectionDisplayState.Pets.Count > 0)
            {
                collection = _petCollectionDisplayState.Clone();
                capturedAt = _lastPetCollectionObservedAtUtc ?? DateTime.UtcNow;
                _pendingPetCollectionIdentity = false;
                migratePendingIdentity = true;
            }
            else if (characterChanged)
            {
                var snapshot = Aion2.Pets.PetCollectionStore.Find(
                    Aion2.Pets.PetCollectionStore.DefaultPath,
                    character.Name,
                    character.ServerId);
                collection = snapshot?.Collection.Clone() ?? new Aion2.Pets.PetCollectionState();
                _petCollectionDecoder = new Aion2.Pets.PetCollectionDecoder(collection);
                _petCollectionDisplayState = collection.Clone();
                capturedAt = snapshot?.LastCapturedAtUtc;
                _lastPetCollectionObservedAtUtc = capturedAt;
                // The baseline belongs to one character. Do not carry its
                // learned roster or detector identity into the next roster.
                _petSnapshotSeenThisSession = false;
                _petSoulGainSeenThisSession = false;
                _lastPetSnapshotAtUtc = null;
                _lastPetSoulGainAtUtc = null;
            }
            else
            {
                collection = _petCollectionDisplayState.Clone();
                capturedAt = _lastPetCollectionObservedAtUtc;
            }
            _activePetCharacterKey = key;
        }
        if (collection.Pets.Count > 0)
        {
            Aion2.Pets.PetCollectionStore.Upsert(
                Aion2.Pets.PetCollectionStore.DefaultPath,
                character,
                collection,
                capturedAt ?? DateTime.UtcNow);
            if (migratePendingIdentity && capturedAt is { } migratedAt)
                _petSessionTracker.Observe(key, collection, migratedAt);
        }
        PetCollectionChanged?.Invoke();
    }

    /// <summary>
    /// Clears the map signal, the radar, the group room and dungeon tracking, the completion gate
    /// and the live damage data, so that nothing from the previous character carries over.
    /// </summary>
    private void ResetForCharacterSwitch()
    {
        ResetLiveMapSignal();
        _petRadarDecoder.Reset();
        _lastGroupRoomId = null;
        _startedGroupRoomId = null;
        _groupRoomOpenedAtUtc = null;
        _groupContentSessionActive = false;
        _activeGroupDungeonId = null;
        _groupContentCompletionGate.Reset();
        _completedGroupRoomId = null;
        _completedGroupDungeonId = null;
        _groupLobbyWaiting = false;
        ClearDamageData(true, false);
    }

    /// <summary>
    /// The state and message are recorded on the thread that raises the event, and overlay work is
    /// queued. The upload status shows only for Waiting and Error, and for Connected when the
    /// source is a packet source. Example: Connected from any other source returns after the
    /// overlay update.
    /// </summary>
    private void OnSourceStatusChanged(SourceStatus status)
    {
        _contentCaptureState = status.State;
        DiagnosticLog.Write(status.State.ToString(), status.Message);
        LastCaptureStatus = status.Message;
        Dispatcher.BeginInvoke(() =>
        {
            CaptureStatusChanged?.Invoke(status.Message);
            _contentTrackerOverlay?.UpdateReadingStatus(status.State, _paused);
            UpdatePetTrackerOverlay();
            UpdatePetProgressOverlay();
        });
        bool aion2SearchResumed = status.State == SourceState.Connected
            && _source is Aion2.Aion2PacketCombatSource;
        if (status.State is not (SourceState.Waiting or SourceState.Error) && !aion2SearchResumed)
            return;
        Dispatcher.BeginInvoke(() => ShowUploadStatus(status.Message));
    }

    public bool IsCapturePaused => _paused;
    public void ToggleCapturePause() => OnPauseClicked(this, new RoutedEventArgs());
    public void ClearLiveSession() => ClearDamageData(true, false);

    /// <summary>
    /// StartCapture disposes the running source and resets the pet, counter and map state, so
    /// reloading restarts the session as well as applying settings.
    /// </summary>
    public void ReloadConfiguration()
    {
        var settings = MeterSettings.Load();
        Topmost = settings.AlwaysOnTopOnStartup;
        ApplyTargetSelectionSettings(settings);
        RefreshCharacterSettings(settings);
        StartCapture(settings);
        RefreshRows();
    }

    /// <summary>
    /// An unknown or empty TargetSelection falls back to Combat; parsing ignores case. Windows are
    /// clamped: 2 s becomes 5 s and 45 s becomes 30 s; for all targets, 10 s becomes 30 s and 600 s
    /// becomes 300 s. Any training value other than "HighestDamage", null included, selects all
    /// training targets.
    /// </summary>
    private void ApplyTargetSelectionSettings(MeterSettings settings)
    {
        _targetSelectionMode = Enum.TryParse<TargetSelectionMode>(settings.TargetSelection, true, out var mode)
            ? mode
            : TargetSelectionMode.Combat;
        _targetSelectionWindow = TimeSpan.FromSeconds(Math.Clamp(settings.TargetSelectionWindowSeconds, 5, 30));
        _allTargetsWindow = TimeSpan.FromSeconds(Math.Clamp(settings.AllTargetsWindowSeconds, 30, 300));
        _allTrainingTargets = !string.Equals(settings.TrainingTargetSelection, "HighestDamage",
            StringComparison.OrdinalIgnoreCase);
        UpdateOverlayTargetModeControls();
    }

    /// <summary>
    /// Matching is case-sensitive, and any unknown string falls back to Damage.
    /// </summary>
    public void SetCombatMode(string mode) => SetMode(mode switch
    {
        "Heal" => MeterMode.Heal,
        "Taken" => MeterMode.Taken,
        _ => MeterMode.Damage
    });

    /// <summary>
    /// Unknown or differently-cased strings fall back to Group.
    /// </summary>
    public void SetCombatScope(string scope) => SetScope(scope switch
    {
        "All" => MeterScope.All,
        "Corps" => MeterScope.Corps,
        "Self" => MeterScope.Self,
        _ => MeterScope.Group
    });

    /// <summary>
    /// Both toggles are set first, and the click handler is then run with the button that matches
    /// the requested state as its sender.
    /// </summary>
    public void SetPlayerCombatOnly(bool enabled)
    {
        PvpModeButton.IsChecked = enabled;
        PveModeButton.IsChecked = !enabled;
        OnPvpModeToggleClicked(enabled ? PvpModeButton : PveModeButton, new RoutedEventArgs());
    }

    /// <summary>
    /// Keeps one history window at a time: an open one is refreshed and activated, and its Closed
    /// handler clears the field so that the next call creates a new one. Nothing opens without a
    /// fight store.
    /// </summary>
    public void OpenFightHistory(Window owner)
    {
        if (_fightStore is null) return;
        if (_fightHistoryWindow is not null)
        {
            _fightHistoryWindow.Refresh();
            _fightHistoryWindow.Activate();
            return;
        }
        _fightHistoryWindow = new FightHistoryWindow(_fightStore) { Owner = owner };
        _fightHistoryWindow.LoadRequested += EnterHistoryMode;
        _fightHistoryWindow.Closed += (_, _) => _fightHistoryWindow = null;
        _fightHistoryWindow.Show();
    }

    /// <summary>
    /// Without a fight store, queries return an empty list, loads return null and deletes return
    /// false.
    /// </summary>
    public List<FightSummary> QueryFightHistory(string? search = null)
        => _fightStore?.Query(search) ?? [];

    public FightDetail? LoadFightHistory(long id) => _fightStore?.Load(id);
    public bool DeleteFightHistory(long id) => _fightStore?.Delete(id) ?? false;
}
