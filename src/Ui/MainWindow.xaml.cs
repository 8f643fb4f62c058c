using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDPS.Account;
using AionDPS.Aion2;
using AionDPS.Aion2.Capture;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;
using Velopack;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace AionDPS.Ui
{
    public partial class MainWindow : Window
    {
        private PetProgressOverlayWindow? _petProgressOverlay;
        private bool _petProgressOverlayDismissed;

        private readonly Combat.PvpTargetTracker _pvpTargetTracker = new();
        private readonly ClassIconConverter _pvpTargetClassIconConverter = new();
        private readonly AccountService _pvpTargetProfileService;
        private readonly object _pvpTargetProfileGate = new();
        /// <summary>
        /// The cache, failure times and pending set are shared with background lookups and are
        /// guarded by _pvpTargetProfileGate. The pending set keeps one lookup per target in flight.
        /// </summary>
        private readonly Dictionary<string, Aion2CombatStats> _pvpTargetProfileCache = new();
        private readonly Dictionary<string, DateTime> _pvpTargetProfileFailures = new();
        private readonly HashSet<string> _pvpTargetProfilePending = new();
        private PvpTargetOverlayWindow? _pvpTargetOverlay;
        private bool _pvpTargetOverlayDismissed;

        private readonly InventoryStackTracker _resurrectionStoneInventory = new(ResurrectionStoneItemIds);
        private readonly ResurrectionStoneCountReconciler _resurrectionStoneCount = new();
        private long? _lastKnownResurrectionStoneCount;
        private ResurrectionStoneOverlayWindow? _resurrectionStoneOverlay;

        private readonly ObservableCollection<PlayerRow> _rows = new();
        private readonly ObservableCollection<PlayerRow> _compactRows = new();
        private readonly ObservableCollection<OverlaySkillRow> _overlaySkillRows = new();
        /// <summary>
        /// Rows are keyed by object id, so each combatant has one row and repeated events update it
        /// in place.
        /// </summary>
        private readonly Dictionary<int, PlayerRow> _rowsByObjectId = new();
        /// <summary>
        /// Mob object-id → encounter name, taken from the names saved with a
        /// loaded fight or session. Read on the UI
        /// thread only, so no locking. Used by the target panel's name
        /// fallback: a mob can be named before its NPC spawn packet is ever
        /// seen.
        /// </summary>
        private readonly Dictionary<int, string> _targetNames = new();
        /// <summary>
        /// Player object-id → (name, class, level), taken from the players of
        /// a loaded fight. Same threading note as
        /// <see cref="_targetNames"/>. An id listed here counts as a player,
        /// and its row takes this name, class and level.
        /// </summary>
        private readonly Dictionary<int, (string Name, string Class, int Level)> _playerIdentities = new();

        private readonly Combat.LiveAggregator _aggregator = new();

        private NativeOverlay? _overlay;
        private GlobalHotkeys? _hotkeys;
        private bool _paused;
        private bool _hideUiActive;
        private bool _topmostBeforeHideUi;
        // Optional manual target selection. Null means no selection store
        // entry is injected and all nonempty boss encounters are eligible.
        private int? _selectedTargetId;
        // Live automatic target object id (set iff a non-training target
        // is selected). Null when nothing auto-locked, in which case the
        // merged snapshot is shown.
        private int? _automaticTargetId;
        private TargetSelectionMode _targetSelectionMode = TargetSelectionMode.WindowedDps;
        private TimeSpan _targetSelectionWindow = TargetSelectionDefaults.Window;
        private TimeSpan _allTargetsWindow = TargetSelectionDefaults.Window;
        private bool _allTrainingTargets;
        private int _maxPlayersDisplayed = 10;
        private bool _showTotalDps;
        private bool _roundDps = true;
        private bool _pinSelfToTop;
        private bool _overlayLocked;
        private const int CompactOverlayTopCount = 5;
        // Overlay-only skill inspector, kept separate from the main window grid.
        private int? _overlaySkillSourceId;
        private bool _overlaySkillAutoSelected = true;
        private bool _overlaySoloContext;
        private IReadOnlyList<AionDPS.Combat.DamageEvent>? _overlayLastShownHits;
        // Previous-attempt pace per boss, used to color the current timer
        // gold (ahead) or muted red (behind).
        private readonly Dictionary<string, OverlayRecordPace> _overlayRecordPaceByTargetName = new(StringComparer.OrdinalIgnoreCase);
        // Collapsed mini layout (dims when idle). Expanded panel
        // uses _overlayNormalOpacity at all times.
        private const double CompactOverlayIdleOpacity = 0.27;
        /// <summary>
        /// This is the resting opacity of the expanded overlay. The idle dimming applies only to
        /// the collapsed compact layout.
        /// </summary>
        private double _overlayNormalOpacity = 0.65;
        // Tracks whether the combat-state machine has set the Opacity at
        // least once.
        private bool _overlayCombatPresentationInitialized;
        private bool _overlayCombatActive;
        // Manual toggle for compact-mode collapse; null defers to the
        // auto-collapse rule (ResolveCompactOverlayCollapsed). Any
        // change of the combat state resets this to null.
        private bool? _compactOverlayManualCollapsed;
        // Tracks the most recent shown hit that involved a group or
        // corps member.
        // Used by the auto-collapse idle timer + by the overlay-fade
        // state machine.
        private DateTime? _lastCompactOverlayCombatActivity;
        private DateTime? _selectedRunWindowStart;
        private DateTime? _selectedRunWindowEnd;
        private string? _selectedClassFilter;
        private bool _pvpOnly;

        private readonly AbyssPvpSession _abyssPvpSession = new();
        private AbyssPvpSnapshot _abyssPvpSnapshot = AbyssPvpSnapshot.Inactive;
        private bool _abyssAutomaticModeEnabled;
        private bool _applyingAbyssAutomaticMode;
        private bool _abyssModeBeforePvp;
        private TargetSelectionMode _abyssTargetModeBefore;
        private AbyssCombatKind _abyssCombatKind;
        private readonly HashSet<int> _abyssObservedPlayerIds = new();
        private DateTime? _lastAbyssCombatActivity;

        private readonly object _liveMapSync = new();
        private uint? _liveMapId;
        private DateTime? _liveMapObservedAtUtc;
        // Target object id → resolved boss or player name, in first-seen
        // order, for the Boss filter box. Grows monotonically per run
        // (matching History so the set is stable); cleared by ClearDamageData.
        private readonly List<(int TargetId, string Name)> _mobBossEntries = new();
        private bool _mobBossFilterNeedsRebuild;
        private ComboBoxItem? _mobBossAllItem;
        // Cached "All" entry content/tag so ApplyMobBossSearchFilter can restore it,
        // with its localized content binding, each time it rebuilds the list.
        private readonly object _mobBossAllContent;
        private readonly BindingBase _mobBossAllContentBinding;
        private readonly object _mobBossAllTag;
        // User-typed substring of the Boss filter (case-insensitive); applied
        // to _mobBossEntries at rebuild time but not persisted.
        private TextBox? _mobBossSearchBox;
        private bool _showShareBars;
        private bool _compactOverlay;
        private bool _showBossHp;
        private bool _autoReset;
        private MeterScope _scope = MeterScope.All;
        private HashSet<int>? _corpsIds;
        /// <summary>
        /// Names of the other party members, from the game's own group roster
        /// (ConfirmBattleInfo 0x2359).
        /// </summary>
        private readonly HashSet<string> _groupNames = new(StringComparer.Ordinal);
        private HpCheckResult? _lastHpCheck;
        private TimeSpan _autoResetIdle = TimeSpan.FromSeconds(30);
        private MeterMode _mode = MeterMode.Damage;
        /// <summary>Deaths per player object id, found from hit points in Taken mode. Read on
        /// the UI thread only, so no locking. Shown in that player's details
        /// window.</summary>
        private readonly Dictionary<int, List<Death>> _deathsById = new();
        /// <summary>
        /// When set, damage taken is restricted to this window instead of the whole run, so
        /// the deaths header can say over what span they happened. Null outside Taken mode.
        /// </summary>
        private (DateTime From, DateTime To)? _takenSpan;
        // When on, each row shows the damage its player took in the Recebido column —
        // the "it's on me" accountability view.
        private bool _showDamageTaken;
        /// <summary>Avoided-incident decisions, kept beside the damage events
        /// and saved with a session. Cleared by ClearDamageData.</summary>
        private readonly List<AvoidEvent> _avoids = new();
        /// <summary>Kill note decisions — who killed whom. Read by the fight recorder and saved with a session. Cleared by ClearDamageData.</summary>
        private readonly List<KillEvent> _kills = new();
        private readonly List<ConsumableEvent> _consumables = new();
        private readonly Dictionary<int, FightParticipant> _historyParticipantStats = new();
        private FightStore? _fightStore;
        private FightRecorder? _fightRecorder;
        private FightHistoryWindow? _fightHistoryWindow;
        // Opt-in: off by default so ordinary play doesn't pile up an ever-growing
        // history.db (flows may contain player payload text). See MeterSettings.
        // User-toggled checkbox in the settings window; persisted via MeterSettings.
        private bool _recordFightHistory;
        private bool _historyMode;
        private AionDPS.Ui.TrayIcon? _trayIcon;
        private int _slowTickCounter;
        private ICombatSource? _source;

        private ContentCounterDecoder? _contentCounterDecoder;
        private ContentCounterState _contentCounterDisplayState = ContentCounterState.Empty;
        private readonly object _contentCounterSync = new();
        private readonly Aion2.Research.FieldBossDecoder _fieldBossDecoder = new();
        private readonly object _fieldBossSync = new();
        private int _activeFieldBossServerId;
        private bool _pendingFieldBossIdentity;
        private string? _activeContentCharacterKey;
        private bool _pendingContentCounterIdentity;
        private DateTime? _lastContentCounterObservedAtUtc;
        // Character roster / login screen snapshot. Its authenticated
        // gameAccountId is the same stable AID we upload.
        private const int CharacterSelectionRosterOpcode = 9782; // 0x2656
        private PetCollectionDecoder? _petCollectionDecoder;
        private PetCollectionState _petCollectionDisplayState = PetCollectionState.Empty;
        private readonly object _petCollectionSync = new();
        private string? _activePetCharacterKey;
        private DateTime? _lastPetCollectionObservedAtUtc;
        private bool _pendingPetCollectionIdentity;
        private bool _petCollectionRestoredFromCache;
        private bool _petCollectionMigratedFromLegacyCache;
        private bool _petSnapshotSeenThisSession;
        private bool _petSoulGainSeenThisSession;
        private DateTime? _lastPetSnapshotAtUtc;
        private DateTime? _lastPetSoulGainAtUtc;
        private readonly PetSessionTracker _petSessionTracker = new();
        private readonly PetRadarDecoder _petRadarDecoder = new();
        private DateTime _lastPetRadarNotificationAtUtc;
        private SourceState _contentCaptureState = SourceState.Idle;
        private ContentTrackerOverlayWindow? _contentTrackerOverlay;
        private bool _contentTrackerDismissed;
        private TimerOverlayWindow? _timerOverlay;
        private bool _timerOverlayDismissed;
        private PetTrackerOverlayWindow? _petTrackerOverlay;
        private bool _petTrackerDismissed;
        private bool _petOverlayEnabled = true;
        private OverlayControlBarWindow? _overlayControlBar;
        private readonly Aion2FrameRateMonitor _frameRateMonitor = new();
        private bool _dpsOverlayDismissed;
        private int? _lastGroupRoomId;
        private int? _startedGroupRoomId;
        private DateTime? _groupRoomOpenedAtUtc;
        private bool _groupLobbyWaiting;
        private bool _groupContentSessionActive;
        private int? _activeGroupDungeonId;
        private readonly GroupContentCompletionGate _groupContentCompletionGate = new();
        private int? _completedGroupRoomId;
        private int? _completedGroupDungeonId;
        private bool _overlayRequested;
        private bool _aionWindowActive;
        private CharacterWindow? _characterWindow;

        private readonly DispatcherTimer _pollTimer;
        private PendingContentCompletion? _pendingContentCompletion;
        private readonly DispatcherTimer _contentCompletionDelayTimer;
        private readonly DispatcherTimer _contentCompletionHideTimer;
        private readonly DispatcherTimer _updateTimer;
        private Velopack.UpdateInfo? _downloadedUpdate;
        private Velopack.UpdateInfo? _pendingRestartUpdate;
        private DateTime _lastPreviewInvalidate = DateTime.MinValue;
        /// <summary>A gap between captured hits longer than this (two minutes) starts a new
        /// capture-time cluster when grouping runs into per-play runs.</summary>
        private const double RunClusterGapSeconds = 120;
        /// <summary>
        /// An upload without a known server is refused outright rather than guessed, and this text
        /// tells the user how to let the meter learn the server.
        /// </summary>
        private const string ServerNotIdentified = "The game has not told the meter your Aion 2 server yet - log in (or change map) with the meter running, then try again. Upload refused rather than file your run under the wrong server.";
        private DispatcherTimer? _profileUploadTimer;
        private string? _lastProfileUploadHash;
        private bool _profileUploadHintShown;
        private readonly HashSet<int> _bossesToUpload = new();
        private DispatcherTimer? _bossUploadTimer;
        private List<string>? _lastChatChunks;
        private int _nextChatChunkIndex;
        /// <summary>
        /// Chat output is split into chunks of at most this many characters. _nextChatChunkIndex
        /// walks through _lastChatChunks one chunk per send.
        /// </summary>
        private const int ChatLineCharLimit = 255;
        private const string LegendIcon = "\uE036";
        private const string UniqueIcon = "\uE038";
        private const string EpicIcon = "\uE03E";
        private const string MythicIcon = "\uE033";
        private const int MaxIconsPerColor = 30;
        private SettingsWindow? _settingsWindow;
        private const double OverlayWidthShare = 0.75;
        private const double MinOverlayScale = 0.5;
        private const double MaxOverlayScale = 2;
        private bool _compactOverlayCollapsed;
        private (double Width, double Height, double Left, double Top, double MinWidth, double MinHeight)? _sizeBeforeCompactOverlay;
        private bool _combatOverlayPositionApplied;
        private double _combatOverlayRightEdge;

        private void ShowPetProgressOverlay()
        {
            // Headless runs, a dismissed overlay, or a disabled pet overlay never create the
            // window.
            if (Headless || _petProgressOverlayDismissed || !_petOverlayEnabled)
                return;

            // The window and its handlers are wired only once. Later calls just refresh the state
            // and reshow it, so they do not stack duplicate event subscriptions.
            if (_petProgressOverlay is null)
            {
                _petProgressOverlay = new PetProgressOverlayWindow();
                _petProgressOverlay.Dismissed += () =>
                {
                    // Dismissal sets a session flag and saves the open preference as false, so the
                    // overlay stays hidden here and on the next start.
                    _petProgressOverlayDismissed = true;
                    SavePetProgressOverlayOpenPreference(false);
                    UpdateOverlayControlBarState();
                };
                _petProgressOverlay.PinChanged += SetPetPinned;
                // Dropping the reference on close lets UpdatePetProgressOverlay become a no-op and
                // a later Show build a fresh window.
                _petProgressOverlay.Closed += (_, _) =>
                {
                    _petProgressOverlay = null;
                    UpdateOverlayControlBarState();
                };
            }

            UpdatePetProgressOverlay();
            _petProgressOverlay.ShowTracker();
        }

        private void UpdatePetProgressOverlay()
        {
            if (_petProgressOverlay is null)
                return;

            PetCollectionState collection;
            // The collection state is cloned under its lock, so the overlay renders from a stable
            // copy while capture threads keep updating the live state.
            lock (_petCollectionSync)
            {
                collection = _petCollectionDisplayState.Clone();
            }

            var directory = _source?.Entities as Aion2EntityDirectory;
            string characterName = CurrentContentCharacterName();
            // With no local character yet, the server id falls back to zero. The session key is
            // then built from that zero together with the current name, and it may match no
            // tracked session.
            int serverId = directory?.LocalCharacter?.ServerId ?? 0;
            string sessionKey = PetCollectionStore.Key(characterName, serverId);
            // Session entries are matched by exact, case-sensitive key, the same way
            // PetCollectionStore.Key builds them. If no entry matches, a null session is passed.
            var session = _petSessionTracker.SnapshotAll()
                .FirstOrDefault(item => string.Equals(item.CharacterKey, sessionKey, StringComparison.Ordinal));
            var radar = GetPetRadarState();

            _petProgressOverlay.UpdateState(
                collection,
                GetPinnedPetIds(),
                radar,
                session,
                GetPetReadStatus(),
                _contentCaptureState,
                _paused,
                CurrentAttackedPetId(directory, collection));
        }

        /// <summary>
        /// Returns the pet id behind the NPC the local player or their summon most recently hit, or
        /// null when there is none or that pet needs no more progress.
        /// </summary>
        private int? CurrentAttackedPetId(Aion2EntityDirectory? directory, PetCollectionState collection)
        {
            // A missing or negative local player id means the local player is unknown, so no hit
            // can be counted as the player's own.
            if (directory?.LocalPlayerId is not int localId || localId < 0)
                return null;

            DateTime cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(5);
            // Only the last five seconds of hits count. The walk runs newest first and stops at
            // the first older hit, so this assumes the aggregator's events are in timestamp order.
            for (int i = _aggregator.Events.Count - 1; i >= 0; i--)
            {
                var hit = _aggregator.Events[i];
                // Timestamps are normalised to UTC before the comparison because the cutoff is
                // taken from DateTime.UtcNow.
                if (hit.Timestamp.ToUniversalTime() < cutoff)
                    break;
                if (hit.IsHeal)
                    continue;

                // A hit from one of the local player's summons counts as the player's own, so a
                // pet fight is still noticed when a summon lands the blows.
                bool ownHit = hit.SourceObjectId == localId
                    || directory.SummonOwnerOf(hit.SourceObjectId) == localId;
                if (!ownHit)
                    continue;

                int? npcId = directory.NpcIdOf(hit.TargetObjectId);
                // A target with no known NPC template, or one that is not a source in the pet
                // catalog, is skipped, and the search goes on to older hits.
                if (!npcId.HasValue || !PetCatalog.AllSources.TryGetValue(npcId.Value, out var petSource))
                    continue;

                // If the newest qualifying target's pet is already at level 3 or has nothing left
                // to max, the method returns null at once. It does not go on to look for an older
                // target.
                if (collection.Pets.TryGetValue(petSource.PetId, out var progress)
                    && (progress.Level >= 3 || progress.ToMax == 0))
                    return null;

                // The most recent own hit on a catalog pet source decides the answer. For that
                // pet, anything from an older hit is ignored.
                return petSource.PetId;
            }

            return null;
        }

        /// <summary>
        /// Loads the settings, changes one flag and saves, so other saved settings are written back
        /// as they were loaded.
        /// </summary>
        private static void SavePetProgressOverlayOpenPreference(bool open)
        {
            var settings = MeterSettings.Load();
            settings.PetProgressOverlayOpen = open;
            settings.Save();
        }

        /// <summary>
        /// Creates the PvP target window at most once. A dismissal suppresses recreation until the
        /// dismissed flag is cleared, and the window only gets state through
        /// UpdatePvpTargetOverlayState.
        /// </summary>
        private void EnsurePvpTargetOverlay()
        {
            if (Headless || _pvpTargetOverlayDismissed || _pvpTargetOverlay is not null)
                return;

            _pvpTargetOverlay = new PvpTargetOverlayWindow();
            _pvpTargetOverlay.Dismissed += () =>
            {
                // Dismissal is persisted, so the window stays closed across runs and not just for
                // this session.
                _pvpTargetOverlayDismissed = true;
                SavePvpTargetOverlayOpenPreference(false);
                UpdateOverlayControlBarState();
            };
            // On close the reference is cleared, so the next call can build a new window unless
            // the user dismissed it.
            _pvpTargetOverlay.Closed += (_, _) =>
            {
                _pvpTargetOverlay = null;
                UpdateOverlayControlBarState();
            };
        }

        /// <summary>
        /// Only a known player counts as a PvP target. An entity that was seen spawning, or is a
        /// summon or a known boss, is excluded even if it is also flagged as a player.
        /// </summary>
        internal static bool IsPvpTargetCandidate(bool knownPlayer, bool spawned, bool summon, bool knownBoss)
        {
            return knownPlayer && !spawned && !summon && !knownBoss;
        }

        private void UpdatePvpTargetOverlayState(Aion2EntityDirectory directory, int targetId, bool dead)
        {
            if (_pvpTargetOverlay is null)
                return;

            // An unnamed target is still shown, using a placeholder built from its object id.
            string name = directory.NameFor(targetId) ?? $"Player #{targetId}";
            string className = directory.ClassOf(targetId) ?? "";
            // Stats seen live in the directory take precedence. Otherwise a profile cached by
            // server id and name is used.
            Aion2CombatStats? stats = directory.CombatStatsOf(targetId)
                ?? CachedPvpTargetStats(directory.ServerIdOf(targetId), name);
            // With no stats from either source, a background profile lookup is started. This
            // update shows blank power and item level until a later update picks up the cached
            // result.
            if (stats is null)
                BeginPvpTargetProfileLookup(directory, targetId, name);

            HpSample? latestHp = directory.HitPoints.Latest(targetId);
            long? highestHp = directory.HitPoints.HighestSeen(targetId);
            var classIcon = _pvpTargetClassIconConverter.Convert(
                className, typeof(ImageSource), null, CultureInfo.CurrentCulture) as ImageSource;

            // Buff effects on this target from the last 90 seconds are shown, at most six, newest
            // first. The cutoff uses local DateTime.Now, so consumable timestamps are expected in
            // local time.
            List<PvpTargetEffectState> effects = _consumables
                .Where(effect => effect.TargetObjectId == targetId
                    && effect.Timestamp >= DateTime.Now - TimeSpan.FromSeconds(90)
                    && Aion2SkillNames.IsBuffEffect(effect.SkillId))
                .GroupBy(effect => effect.SkillId - effect.SkillId % 10000)
                .Select(group => group.MaxBy(effect => effect.Timestamp))
                .Where(effect => effect.SkillId > 0)
                .OrderByDescending(effect => effect.Timestamp)
                .Take(6)
                .Select(effect => new PvpTargetEffectState(
                    Aion2SkillNames.Display(effect.Name),
                    OverlaySkillIcon(effect.SkillId)))
                .ToList();

            _pvpTargetOverlay.UpdateState(new PvpTargetOverlayState(
                targetId,
                name,
                className,
                stats?.CombatPower,
                stats?.ItemLevel,
                latestHp?.Hp,
                highestHp,
                dead,
                classIcon,
                effects));
        }
    }
}
