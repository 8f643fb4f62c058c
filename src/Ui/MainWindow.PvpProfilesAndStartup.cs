/*
 * Runs several parts of the main window: background lookups of a PvP target's official profile,
 * the resurrection stone indicator, thread-safe snapshots for outside readers, and the constructor
 * that restores cached data and applies saved settings. PvP lookups share a cache, a pending set
 * and a failure-time map under one lock, which both the background task and the UI-side readers
 * take. The stone indicator combines inventory frames, consumption events and group-room member
 * data into one displayed count, and it remembers the last known value. The constructor restores
 * the per-character caches first, then calls InitializeComponent, and only afterwards touches
 * controls, binds collection views, sets up timers and applies settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.Update;
using Velopack;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the last cached official profile result immediately without starting a lookup.
    /// </summary>
    private Aion2CombatStats CachedPvpTargetStats(int? serverId, string name)
    {
        // A null or non-positive server id returns null without touching the cache, so a target
        // whose server is unknown never gets stats from this method.
        if (serverId is not { } serverValue || serverValue <= 0)
        {
            return null;
        }
        lock (_pvpTargetProfileGate)
        {
            // The key matches the one the lookup writes on success, e.g. server 2001 and name
            // "Kael" read the entry "2001:Kael".
            return _pvpTargetProfileCache.GetValueOrDefault($"{serverValue}:{name}");
        }
    }

    /// <summary>
    /// Returns at once and starts at most one background search per key; the result only becomes
    /// visible later through CachedPvpTargetStats.
    /// </summary>
    private void BeginPvpTargetProfileLookup(Aion2EntityDirectory directory, int targetId, string name)
    {
        var serverId = directory.ServerIdOf(targetId);
        var localServerId = directory.LocalCharacter?.ServerId ?? 0;
        // When the target's server is unknown, the region comes from the local character's server;
        // if neither maps to a region, no lookup starts.
        var region = serverId is { } value
            ? Aion2Servers.RegionCodeOf(value)
            : Aion2Servers.RegionCodeOf(localServerId);
        if (region is null) return;
        // A known server is searched alone; otherwise every server in the region is tried, with
        // the local server first, because ordering by a true/false key puts true first and the
        // stable sort keeps the rest in order.
        var candidateServers = serverId is { } actualServerId
            ? [actualServerId]
            : Aion2Servers.ServerIdsForRegion(region)
                .OrderByDescending(id => id == localServerId)
                .ToArray();
        if (candidateServers.Length == 0) return;
        // A region-wide search uses a wildcard key, so its pending and failure state is tracked
        // per region, while a success is cached under the concrete server where the character was
        // found.
        var key = serverId is { } keyServerId ? $"{keyServerId}:{name}" : $"{region}:*:{name}";
        lock (_pvpTargetProfileGate)
        {
            // Skips when the key is cached, already in flight, or failed less than 5 minutes ago;
            // a failure 3 minutes old blocks a new search, one 6 minutes old allows it.
            if (_pvpTargetProfileCache.ContainsKey(key) ||
                _pvpTargetProfilePending.Contains(key) ||
                _pvpTargetProfileFailures.TryGetValue(key, out var failedAt) &&
                DateTime.UtcNow - failedAt < TimeSpan.FromMinutes(5))
            {
                return;
            }
            // Adding to the pending set inside the same lock as the checks makes check-and-add
            // atomic, so two calls cannot start the same search.
            _pvpTargetProfilePending.Add(key);
        }

        _ = Task.Run(async () =>
        {
            // Seeded with the starting region and handed to the region auto-selection call on each
            // retry.
            var attemptedRegions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                region
            };
            for (var index = 0; index < candidateServers.Length; index++)
            {
                var searchedServerId = candidateServers[index];
                // Each server gets its own 5-second timeout, disposed at the end of that
                // iteration.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    var info = await Aion2HttpApiClient.GetOfficialCharacterInfoAsync(
                        region, searchedServerId, name, cancellation.Token);
                    var root = info.Value;
                    // A character counts as found when characterId is a non-empty string or any
                    // JSON number; anything else moves on to the next candidate.
                    var hasCharacter = root.TryGetProperty("characterId", out var id) &&
                        (id.ValueKind == JsonValueKind.String
                            ? !string.IsNullOrEmpty(id.GetString())
                            : id.ValueKind == JsonValueKind.Number);
                    if (hasCharacter)
                    {
                        // A found character with no usable stats records a failure under the
                        // search key, so the 5-minute backoff applies; usable stats are cached
                        // under the server actually searched.
                        var stats = ReadOfficialCombatStats(root);
                        lock (_pvpTargetProfileGate)
                        {
                            _ = _pvpTargetProfilePending.Remove(key);
                            if (stats is not null)
                            {
                                _pvpTargetProfileCache[$"{searchedServerId}:{name}"] = stats;
                            }
                            else
                            {
                                _pvpTargetProfileFailures[key] = DateTime.UtcNow;
                            }
                        }
                        // The search ends once a character is found, whether or not stats were
                        // read.
                        return;
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException ||
                    exception is TaskCanceledException || exception is JsonException)
                {
                    // Transport errors, timeouts and malformed JSON are logged and treated like a
                    // miss on this server, so the loop continues.
                    System.Diagnostics.Trace.TraceWarning("pvp official profile lookup failed");
                }
                // Only a region-wide search that still has candidates left pauses and asks for a
                // region re-selection.
                if (serverId is null && index + 1 < candidateServers.Length)
                {
                    // The tier of the server just searched is passed as the preferred tier.
                    var tier = Aion2Servers.Of(searchedServerId)?.Tier.ToString();
                    await Task.Delay(220);
                    if (await Aion2HttpApiClient.TryAutoSelectRegionAsync(
                        region, preferredTier: tier, attemptedRegions))
                    {
                        // When re-selection reports success the candidate list is rebuilt, but the
                        // index is not reset, so the search resumes at the next position of the
                        // new list.
                        candidateServers = Aion2Servers.ServerIdsForRegion(region)
                            .OrderByDescending(id => id == localServerId)
                            .ToArray();
                    }
                }
            }
            // Reaching here means no candidate held the character; pending is cleared and the
            // failure time starts the 5-minute backoff.
            await Task.Delay(220);
            lock (_pvpTargetProfileGate)
            {
                _ = _pvpTargetProfilePending.Remove(key);
                _pvpTargetProfileFailures[key] = DateTime.UtcNow;
            }
        });
    }

    /// <summary>Reads the total and ItemLevel fields that the official profile API already exposes.</summary>
    internal static Aion2CombatStats ReadOfficialCombatStats(JsonElement info)
    {
        // Accepts integers either as JSON strings, parsed with the invariant culture, or as JSON
        // numbers that fit in Int64; fractions, overflowing values, null and other kinds give 0.
        static long JsonLong(JsonElement value) =>
            value.ValueKind is JsonValueKind.String && long.TryParse(
                value.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var parsed) ? parsed
            : value.ValueKind is JsonValueKind.Number && value.TryGetInt64(out var number) ? number
            : 0;

        var combatPower = 0L;
        var itemLevel = 0;
        // Combat power comes from profile.combatPower and stays 0 when either property is missing.
        if (info.TryGetProperty("profile", out var profile) &&
            profile.TryGetProperty("combatPower", out var total))
        {
            combatPower = JsonLong(total);
        }
        if (info.TryGetProperty("stat", out var stat) &&
            stat.TryGetProperty("statList", out var statList) &&
            statList.ValueKind is JsonValueKind.Array)
        {
            // Only the first entry whose type is exactly "ItemLevel" (case-sensitive) is used.
            foreach (var item in statList.EnumerateArray())
            {
                if (item.TryGetProperty("type", out var type) &&
                    string.Equals(type.GetString(), "ItemLevel", StringComparison.Ordinal) &&
                    item.TryGetProperty("value", out var value))
                {
                    // Clamped to 0..10000, so "12500" gives 10000 and -3 gives 0.
                    itemLevel = (int)Math.Clamp(JsonLong(value), 0L, 10000L);
                    break;
                }
            }
        }
        // Null only when both values are non-positive; item level 0 with combat power 45000 still
        // yields stats.
        return itemLevel <= 0 && combatPower <= 0
            ? null : new Aion2CombatStats(itemLevel, combatPower);
    }

    private void ShowPvpTargetOverlay()
    {
        // A dismissed overlay is neither created nor updated.
        if (_pvpTargetOverlayDismissed)
        {
            return;
        }
        EnsurePvpTargetOverlay();
        // With no current target the overlay exists but shows no target.
        if (_pvpTargetTracker.TargetId is null)
        {
            _pvpTargetOverlay?.HideTarget();
        }
    }

    private static void SavePvpTargetOverlayOpenPreference(bool open)
    {
        // A load-modify-save round trip, so every other setting is written back as it was loaded.
        var settings = MeterSettings.Load();
        settings.PvpTargetOverlayOpen = open;
        settings.Save();
    }

    private void ObserveResurrectionStoneInventory(Aion2ObservedFrame frame)
    {
        // At a character selection boundary all stone state is cleared before the frame is
        // accepted, so that frame counts toward the new character.
        if (IsCharacterSelectionBoundary(frame))
        {
            _resurrectionStoneInventory.Reset();
            _resurrectionStoneCount.Reset();
            _lastKnownResurrectionStoneCount = null;
        }
        _resurrectionStoneInventory.Accept(frame);
    }

    private void ObserveResurrectionStoneConsumables(
        IReadOnlyList<ConsumableEvent> consumables)
    {
        // -1 stands for no source or unknown local player, and any negative id skips the event
        // batch.
        var localPlayerId = _source?.Entities.LocalPlayerId ?? -1;
        if (localPlayerId < 0)
        {
            return;
        }
        // Counts only resurrection spiritstone uses by the local player; a count of 0 is still
        // passed on.
        var consumed = consumables.Count(consumable =>
            consumable.IsResurrectionSpiritstone &&
            consumable.ActorObjectId == localPlayerId);
        _resurrectionStoneCount.ObserveConsumption(consumed);
    }

    private void UpdateResurrectionStoneOverlay()
    {
        // Outside group content the consumption tracker is reset on every update, so counts do not
        // carry into the next session.
        if (!_groupContentSessionActive)
        {
            _resurrectionStoneCount.Reset();
        }
        if (!ShouldShowResurrectionStoneOverlay(
            _groupContentSessionActive,
            _overlayRequested,
            _aionWindowActive,
            _hideUiActive,
            _dpsOverlayDismissed))
        {
            // Hidden rather than closed, so the same window is reused when the conditions hold
            // again.
            _resurrectionStoneOverlay?.HideIndicator();
            return;
        }

        EnsureResurrectionStoneOverlay();
        // Stays null in headless mode, so nothing is drawn.
        if (_resurrectionStoneOverlay is null)
        {
            return;
        }
        var inventory = _resurrectionStoneInventory.Snapshot(DateTime.UtcNow);
        var directory = _source?.Entities as Aion2EntityDirectory;
        // Falls back to the content character name when the directory has no local character.
        var localName = directory?.LocalCharacter?.Name
            ?? CurrentContentCharacterName();
        // Uses the live group room id, or the room id recorded when the session started.
        var sessionRoomId = directory?.GroupRoom?.Id ?? _startedGroupRoomId;
        // Prefers the room member's count, then the inventory total, then the last known count.
        var liveCount = ResolveResurrectionStoneCount(
            inventory, directory?.GroupRoom, localName)
            ?? _lastKnownResurrectionStoneCount;
        // Only non-null results overwrite the remembered count, so an update with no room and
        // unknown inventory still shows the previous value.
        var displayedCount = _resurrectionStoneCount.Resolve(sessionRoomId, liveCount);
        if (displayedCount is not null)
        {
            _lastKnownResurrectionStoneCount = displayedCount;
        }
        _resurrectionStoneOverlay.UpdateCount(displayedCount);
        _resurrectionStoneOverlay.ShowIndicator();
    }

    private void EnsureResurrectionStoneOverlay()
    {
        if (Headless || _resurrectionStoneOverlay is not null)
        {
            return;
        }
        _resurrectionStoneOverlay = new ResurrectionStoneOverlayWindow();
        // Clearing the field on close lets the next ensure call create a fresh window.
        _resurrectionStoneOverlay.Closed += (_, _) =>
            _resurrectionStoneOverlay = null;
    }

    private void HideResurrectionStoneOverlay()
    {
        _resurrectionStoneOverlay?.HideIndicator();
    }

    private void CloseResurrectionStoneOverlay()
    {
        _resurrectionStoneOverlay?.CloseForOwner();
        // The field is cleared directly as well, not only through the Closed handler.
        _resurrectionStoneOverlay = null;
    }

    /// <summary>
    /// All five conditions must hold: hide-UI mode active, the game window active, the overlay
    /// requested, a group session running and the DPS overlay not dismissed.
    /// </summary>
    internal static bool ShouldShowResurrectionStoneOverlay(
        bool groupContentSessionActive,
        bool overlayRequested,
        bool aionWindowActive,
        bool hideUiActive,
        bool dpsOverlayDismissed) =>
        groupContentSessionActive
        && overlayRequested
        && aionWindowActive
        && hideUiActive
        && !dpsOverlayDismissed;

    internal static long? ResolveResurrectionStoneCount(
        InventoryStackSnapshot inventory,
        Aion2GroupRoom room,
        string localCharacterName)
    {
        // The member is matched by name without regard to case, and the room's count wins even
        // when the inventory is known: a room count of 3 with an inventory total of 5 gives 3.
        if (room is not null && !string.IsNullOrWhiteSpace(localCharacterName))
        {
            var member = room.Members.FirstOrDefault(member =>
                string.Equals(
                    member.Name,
                    localCharacterName,
                    StringComparison.OrdinalIgnoreCase));
            if (member?.ResurrectionStones is { } roomCount)
            {
                return roomCount;
            }
        }
        // With no matching member or no room count, the inventory total is used only if known;
        // otherwise null.
        return inventory.Known ? inventory.Total : null;
    }

    public ObservableCollection<PlayerRow> LiveRows => _rows;

    /// <summary>Exposes only already-sampled telemetry without entering UI virtualization or WPF rendering.</summary>
    public object GetOverlayPerformanceState() =>
        new
        {
            Fps = _frameRateMonitor.CurrentFps,
            PingMs = _source?.CurrentPingMs,
            CpuPercent = _frameRateMonitor.CurrentCpuPercent,
            GpuPercent = _frameRateMonitor.CurrentGpuPercent
        };

    /// <summary>
    /// Initial status text shown until capture reports its own status.
    /// </summary>
    public string LastCaptureStatus { get; private set; } = "Preparando a captura...";

    public ContentCounterState GetContentCounterSnapshot()
    {
        lock (_contentCounterSync)
        {
            // Returns a clone made under the lock, so callers never see the display state
            // mid-update.
            return _contentCounterDisplayState.Clone();
        }
    }
    /// <summary>Thread-safe copy of the decoded field boss snapshots, merged with the stored ones.</summary>
    public IReadOnlyList<FieldBossSnapshot> GetFieldBossSnapshots()
    {
        lock (_fieldBossSync)
        {
            // Each snapshot and its entry list is copied under the lock, so callers do not share
            // the decoder's lists.
            IReadOnlyList<FieldBossSnapshot> snapshots = _fieldBossDecoder.Snapshots
                .Select(snapshot => new FieldBossSnapshot(
                    snapshot.MapId,
                    snapshot.ObservedAtUtc,
                    snapshot.Entries.ToArray()))
                .ToArray();
            // Without an active server only decoded snapshots are returned and the store is not
            // read.
            if (_activeFieldBossServerId <= 0)
            {
                return snapshots;
            }
            var cached = FieldBossStore.Load(
                FieldBossStore.DefaultPath, _activeFieldBossServerId);
            var merged = FieldBossStore.MergeLatest(snapshots, cached);
            // The decoder is replaced when the merge changes the count or any map id or observed
            // time; e.g. 2 decoded maps merged with 3 stored ones replaces it, so later calls
            // start from the merged set.
            if (merged.Count != snapshots.Count ||
                merged.Zip(snapshots).Any(pair =>
                    pair.First.MapId != pair.Second.MapId ||
                    pair.First.ObservedAtUtc != pair.Second.ObservedAtUtc))
            {
                _fieldBossDecoder.ReplaceSnapshots(merged);
            }
            return merged;
        }
    }
    /// <summary>
    /// Active only while the content capture is connected and the meter is not paused.
    /// </summary>
    public bool IsContentCaptureActive =>
        _contentCaptureState == SourceState.Connected && !_paused;

    public event Action<string> CaptureStatusChanged;

    public IReadOnlyList<LiveSkillImpact> GetTopSkillImpacts()
    {
        var leader = _rows.OrderByDescending(row => row.Damage).FirstOrDefault();
        // No rows or a leader with zero damage gives an empty list.
        if (leader is null || leader.Damage <= 0)
        {
            return Array.Empty<LiveSkillImpact>();
        }
        // The leader's non-heal events are grouped by skill, blank names labeled "Ataque básico";
        // hits exclude ticks, and share is damage times 100 over the leader's total, so 3000 of
        // 12000 gives 25. Only the top two are returned.
        return _aggregator.Events
            .Where(ev => !ev.IsHeal && ev.SourceObjectId == leader.ObjectId)
            .GroupBy(ev => string.IsNullOrWhiteSpace(ev.Skill) ? "Ataque básico" : ev.Skill)
            .Select(group => new LiveSkillImpact(
                group.Key,
                group.Sum(ev => ev.Amount),
                group.Count(ev => !ev.IsTick),
                group.Sum(ev => ev.Amount) * 100d / leader.Damage))
            .OrderByDescending(skill => skill.Damage)
            .Take(2)
            .ToList();
    }

    private bool IsHealMode => _mode == MeterMode.Heal;
    private bool IsTakenMode => _mode == MeterMode.Taken;
    /// <summary>
    /// A static switch for all windows; it keeps the update timer stopped and overlay windows
    /// uncreated.
    /// </summary>
    internal static bool Headless { get; set; } = false;
    public bool SuppressTrayIcon { get; init; }

    public MainWindow()
    {
        // Counters come from the checklist entry for the saved character, else from the legacy
        // counter file, else an empty state.
        var savedCharacter = Aion2CharacterStore.Load(Aion2CharacterStore.DefaultPath);
        var cachedContentCharacter = savedCharacter is null ? null :
            CharacterChecklistStore.Find(CharacterChecklistStore.DefaultPath, savedCharacter.Name, savedCharacter.ServerId);
        var legacyContentCache = cachedContentCharacter is null && savedCharacter is not null ?
            ContentCounterStore.Load(ContentCounterStore.DefaultPath) : null;
        var cachedCounters = cachedContentCharacter?.Counters.Clone();
        cachedCounters ??= legacyContentCache?.State.Clone() ?? new ContentCounterState();
        // The decoder starts empty while the display state is a separate clone of the cached
        // counters.
        _contentCounterDecoder = new(null);
        _contentCounterDisplayState = cachedCounters.Clone();
        var cachedPetCharacter = savedCharacter is null ? null :
            PetCollectionStore.Find(PetCollectionStore.DefaultPath, savedCharacter.Name, savedCharacter.ServerId);
        var migratedLegacyPetCache = false;
        // With no stored pet entry but loadable legacy data, the data is upserted under a session
        // built from the saved character with object id 0, then re-read; the migrated flag is set
        // only if that re-read finds it.
        if (cachedPetCharacter is null && savedCharacter is not null &&
            LegacyPetCollectionMigration.TryLoad(
                savedCharacter, out var legacyPetState, out var legacyPetObservedAtUtc))
        {
            var legacySession = new Aion2CharacterInfo(
                0, savedCharacter.Name, savedCharacter.ClassCode, savedCharacter.Level,
                Array.Empty<Aion2EquippedItem>(), savedCharacter.SavedAt, true,
                savedCharacter.ServerId, savedCharacter.ItemLevel, savedCharacter.CombatPower);
            PetCollectionStore.Upsert(
                PetCollectionStore.DefaultPath, legacySession, legacyPetState, legacyPetObservedAtUtc);
            cachedPetCharacter = PetCollectionStore.Find(
                PetCollectionStore.DefaultPath, savedCharacter.Name, savedCharacter.ServerId);
            migratedLegacyPetCache = cachedPetCharacter is not null;
        }
        // An empty collection is used when nothing was cached, and the decoder and display state
        // get separate copies.
        var cachedPets = cachedPetCharacter?.Collection.Clone() ?? new PetCollectionState();
        _petCollectionDecoder = new(cachedPets);
        _petCollectionDisplayState = cachedPets.Clone();
        // Character keys, the field boss server and preloaded field boss snapshots are set only
        // when a character was saved.
        if (savedCharacter is not null)
        {
            _activeContentCharacterKey = CharacterChecklistStore.Key(
                savedCharacter.Name, savedCharacter.ServerId);
            _activePetCharacterKey = PetCollectionStore.Key(
                savedCharacter.Name, savedCharacter.ServerId);
            _activeFieldBossServerId = savedCharacter.ServerId;
            _fieldBossDecoder.ReplaceSnapshots(FieldBossStore.Load(
                FieldBossStore.DefaultPath, savedCharacter.ServerId));
        }
        _lastContentCounterObservedAtUtc = cachedContentCharacter?.LastCapturedAtUtc ??
            legacyContentCache?.SavedAtUtc;
        _lastPetCollectionObservedAtUtc = cachedPetCharacter?.LastCapturedAtUtc;
        // True only when a cached collection has pets; with no entry the null comparison gives
        // false.
        _petCollectionRestoredFromCache = cachedPetCharacter?.Collection.Pets.Count > 0;
        _petCollectionMigratedFromLegacyCache = migratedLegacyPetCache;
        // Must run before any named control is used below.
        InitializeComponent();
        // The cast assumes the first filter entry is a ComboBoxItem and throws otherwise.
        _mobBossAllItem = (ComboBoxItem)MobBossFilter.Items[0];
        _mobBossAllContent = _mobBossAllItem.Content;
        _mobBossAllContentBinding = BindingOperations.GetBindingBase(_mobBossAllItem, ContentControl.ContentProperty);
        _mobBossAllTag = _mobBossAllItem.Tag;
        Loaded += OnWindowLoaded;
        SizeChanged += (_, _) => UpdateOverlayWidth();
        // The version is appended only when its text is non-empty.
        Title = AppVersion.Text.Length > 0 ? "A2 Overlay " + AppVersion.Text : "A2 Overlay";
        PlayersGrid.ItemsSource = _rows;
        OverlayContent.ItemsSource = _rows;
        CompactOverlayRows.ItemsSource = _compactRows;
        OverlaySkillRows.ItemsSource = _overlaySkillRows;
        // Rows sort self first, then by damage descending; live sorting re-sorts when IsSelf or
        // Damage changes without a manual refresh.
        var view = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        view.SortDescriptions.Add(new SortDescription("IsSelf", ListSortDirection.Descending));
        view.SortDescriptions.Add(new SortDescription("Damage", ListSortDirection.Descending));
        view.IsLiveSorting = true;
        view.LiveSortingProperties.Add("IsSelf");
        view.LiveSortingProperties.Add("Damage");
        // 200 ms polls make every fifth (slow) tick one second.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // The delay lets the last hits and the killing blow's window arrive before the fight is
        // recorded; the notice stays up as long as its glow and particle animations repeat.
        _contentCompletionDelayTimer = new DispatcherTimer { Interval = Deaths.BlowWindow };
        _contentCompletionHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Silent update checks at the dashboard's automatic interval.
        _updateTimer = new DispatcherTimer { Interval = DashboardWindow.AutomaticUpdateCheckInterval };
        _updateTimer.Tick += (_, _) => _ = RunUpdateCheck(false);
        // In headless mode update checks never start.
        if (!Headless) _updateTimer.Start();
        // Handlers are attached here; the poll and completion timers are not started in the
        // constructor.
        _pollTimer.Tick += OnPollTimerTick;
        _contentCompletionDelayTimer.Tick += OnContentCompletionDelayElapsed;
        _contentCompletionHideTimer.Tick += OnContentCompletionHideElapsed;
        var settings = MeterSettings.Load();
        // Each dismissed flag is the inverse of the saved "open" setting.
        _dpsOverlayDismissed = !settings.DpsOverlayOpen;
        _contentTrackerDismissed = !settings.ContentOverlayOpen;
        _petTrackerDismissed = !settings.PetOverlayOpen;
        _petProgressOverlayDismissed = !settings.PetProgressOverlayOpen;
        _pvpTargetOverlayDismissed = !settings.PvpTargetOverlayOpen;
        _timerOverlayDismissed = !settings.TimerOverlayOpen;
        ApplyTargetSelectionSettings(settings);
        // An empty saved language leaves the current localization unchanged.
        if (settings.Language.Length > 0)
        {
            LocalizationManager.Instance.Language = settings.Language;
        }
        Topmost = settings.AlwaysOnTopOnStartup;
        AlwaysOnTopMenuItem.IsChecked = settings.AlwaysOnTopOnStartup;
        RestoreWindowGeometry(settings);
        // Capture starts before fight history and the character-dependent settings are applied,
        // and the restart snapshot is restored last.
        StartCapture(settings);
        InitializeFightHistory(settings);
        RefreshCharacterSettings(settings);
        TryRestoreRestartSnapshot();
    }

    /// <summary>Restores the saved window size and position when they are present.</summary>
    private void RestoreWindowGeometry(MeterSettings settings) { if (settings.WindowWidth is {} w && settings.WindowHeight is {} h) { Width = w; Height = h; } if (settings.WindowLeft is {} l && settings.WindowTop is {} t) { Left = l; Top = t; } }

    /// <summary>Persists the window geometry, preferring the dimensions saved before compact mode.</summary>
    private void SaveWindowGeometry(MeterSettings settings)
    {
        // Outside the normal state RestoreBounds is used, so a maximized or minimized window saves
        // its normal-size bounds.
        var source = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // The size and position from before compact mode take precedence when present.
        settings.WindowWidth = _sizeBeforeCompactOverlay?.Width ?? source.Width;
        settings.WindowHeight = _sizeBeforeCompactOverlay?.Height ?? source.Height;
        settings.WindowLeft = _sizeBeforeCompactOverlay?.Left ?? source.X;
        settings.WindowTop = _sizeBeforeCompactOverlay?.Top ?? source.Y;
    }

    /// <summary>Refresh all settings that depend on the persisted scope and toggle values.</summary>
    private void RefreshCharacterSettings(MeterSettings settings)
    {
        _showShareBars = settings.ShowShareBars;
        _showDamageTaken = settings.ShowDamageTaken;
        _showBossHp = settings.ShowBossHp;
        _autoReset = settings.AutoResetEnabled;
        // The idle time is clamped to 1..600 seconds (0 gives 1, 900 gives 600) and the player
        // count to 1..48.
        _autoResetIdle = TimeSpan.FromSeconds(Math.Clamp(settings.AutoResetSeconds, 1, 600));
        _maxPlayersDisplayed = Math.Clamp(settings.MaxPlayersDisplayed, 1, 48);
        _showTotalDps = settings.ShowTotalDps;
        _roundDps = settings.RoundDps;
        _pinSelfToTop = settings.PinSelfToTop;
        _petOverlayEnabled = settings.PetOverlayEnabled;
        // A scope that does not parse, compared without regard to case, falls back to Group.
        _scope = Enum.TryParse<MeterScope>(settings.ViewScope, true, out var parsedScope) ? parsedScope : MeterScope.Group;
        UpdateScopeControls();
        // Compact overlay is turned on regardless of the saved settings.
        _compactOverlay = true;
        SetCompactOverlayScale(settings.OverlayScale);
        _overlayNormalOpacity = settings.ResolveOverlayOpacity();
        OverlayOpacitySlider.Value = _overlayNormalOpacity;
        OverlayOpacityValueText.Text = $"{_overlayNormalOpacity:P0}";
        // Alpha comes from the opacity, so 0.8 gives round(204) = 204 over a fixed dark blue-grey;
        // freezing makes the brush immutable before it goes into the shared resources.
        var bgBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(_overlayNormalOpacity * 255), 18, 27, 39));
        bgBrush.Freeze();
        Resources["Brush.OverlayBg"] = bgBrush;
        ApplyCompactOverlayBackground(_overlayNormalOpacity);
        // The hide-UI look is reapplied only while that mode is active, so it picks up the new
        // opacity.
        if (_hideUiActive)
        {
            ApplyOverlayLook();
        }
    }
}
