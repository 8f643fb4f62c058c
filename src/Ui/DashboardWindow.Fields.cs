using System.Windows;
using System.Windows.Threading;
using AionDPS.Account;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;
using AionDPS.History;
using AionDPS.Presence;
using Velopack;

namespace AionDPS.Ui;

/// <summary>
/// The dashboard: the program's second window, with its home, live combat, history, characters,
/// timers, settings and account pages and the web launcher over them. It shows the data of the
/// meter window it is given.
/// </summary>
public partial class DashboardWindow : Window
{
    /// <summary>
    /// The service's home page, shown in the remote home view; A2_LAUNCHER_HOME_URL overrides it.
    /// </summary>
    private static readonly string ProductionHomeUrl = Builds.BuildServices.ServiceBaseUrl() + "/";

    /// <summary>How often the countdowns, alerts and realtime launcher state are refreshed.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

    private readonly MainWindow _meter;
    private readonly AccountService _account = new();
    private readonly DispatcherTimer _automaticUpdateTimer;
    private readonly DispatcherTimer _refreshTimer;
    private readonly Aion2MapDatabase _launcherMapDatabase = new();
    private GlobalHotkeys? _launcherHotkeys;

    // Window and startup state.
    private bool _startupTasksRan;
    private bool _openingMotionPlayed;
    private bool _remoteHomeInitialized;

    // Updates.
    private VelopackAsset? _readyUpdate;
    private bool _updateBusy;

    // Account.
    private bool _creatingAccount;
    private DateTimeOffset _nextPresenceUpdate;

    // Live combat and history pages.
    private readonly Queue<double> _dpsSamples = new();
    private long _lastLiveDamage;
    private bool _refreshingHistory;
    private FightDetail? _selectedHistoryFight;
    private FightSummary? _homeLatestFight;

    // Timers page and alert pop-ups.
    private bool _loadingTimerSettings;
    private bool _riftTimerEnabled;
    private bool _shugoTimerEnabled;
    private bool _dimensionalInvasionTimerEnabled;
    private double _notificationVolume;
    private HashSet<uint> _disabledFieldBossNotifications = [];
    private DateTime? _lastRiftAlertStart;
    private DateTime? _lastShugoAlertStart;
    private DateTime? _lastDimensionalInvasionAlertStart;
    private readonly Dictionary<uint, bool> _lastFieldBossAlive = new();
    private readonly Dictionary<uint, long> _lastFieldBossUpcomingAlert = new();
    private TimerNotificationWindow? _timerNotification;
    private readonly Queue<(string eyebrow, string title, string subtitle, bool isTest, double volume, string? imageUrl)> _timerNotificationQueue = new();

    // Web launcher.
    private bool _launcherShellReady;
    private string _launcherCurrentPage = "home";
    private string? _launcherHistorySearch;
    private bool _launcherIncludeTraining;
    private string _launcherMapRegionKey = PetMapCatalog.All[0].Key;
    private string? _launcherArtworkKey;
    private Aion2OfficialCharacterArtwork? _launcherCharacterArtwork;
    private LiveShareSession? _launcherLiveShare;
    private bool _launcherLiveShareCancelled;
    private DateTimeOffset _nextLauncherHomeStateRefresh;
    private DateTimeOffset _nextLauncherHomeHistoryRefresh;
    private DateTimeOffset _nextLauncherUpdateStateRefresh;

    public DashboardWindow(MainWindow meter)
    {
        _meter = meter;
        InitializeComponent();
        // The live page lists the meter's rows, bound through the window's data context.
        DataContext = _meter;
        ApplyDashboardTheme(dark: true);

        _automaticUpdateTimer = new DispatcherTimer { Interval = AutomaticUpdateCheckInterval };
        _automaticUpdateTimer.Tick += OnAutomaticUpdateTimerTick;
        _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
        _refreshTimer.Tick += OnRefreshTimerTick;

        // The account page asks for the sign-in form through its XAML-wired event; its Discord
        // request has no handler shape XAML can wire, so it is handled here.
        AccountModule.DiscordRequested += () => _ = StartDiscordFlowAsync();
        LoadTimerAlerts();
        _meter.PetCollectionChanged += OnPetCollectionChanged;
        _meter.CaptureStatusChanged += OnCaptureStatusChanged;
        // The overlay hotkey needs the window's handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            _launcherHotkeys = new GlobalHotkeys(this);
            _launcherHotkeys.Pressed += action =>
            {
                if (action == HotkeyAction.ToggleHideUi)
                    Dispatcher.Invoke(_meter.ToggleOverlayVisibility, DispatcherPriority.Input);
            };
            ApplyLauncherHotkey(MeterSettings.Load());
            _refreshTimer.Start();
        };
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            _automaticUpdateTimer.Stop();
            _meter.PetCollectionChanged -= OnPetCollectionChanged;
            _meter.CaptureStatusChanged -= OnCaptureStatusChanged;
            _launcherHotkeys?.Dispose();
            _launcherHotkeys = null;
        };
    }

    /// <summary>
    /// Each second: the timer countdowns and their alerts, the live page when the meter's damage
    /// moved, the launcher's live state (and the share's, while one runs) and its home, character
    /// and timer states at the pace RefreshLauncherRealtimeState allows, the ready update again for
    /// the launcher while one waits to be installed, and the Discord presence every
    /// DiscordPresenceService.RefreshInterval.
    /// </summary>
    private void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        RefreshTimerAlerts();
        if (_meter.LiveRows.Sum(row => row.Damage) != _lastLiveDamage)
            RefreshLiveMetrics(bossDamageChanged: true);
        if (_launcherShellReady) SendLauncherLiveState();
        RefreshLauncherRealtimeState();
        if (ShouldRepublishUpdateReady(_readyUpdate is not null, _launcherShellReady, DateTimeOffset.UtcNow, _nextLauncherUpdateStateRefresh))
            SendLauncherSystemState();
        if (DateTimeOffset.UtcNow >= _nextPresenceUpdate)
        {
            _nextPresenceUpdate = DateTimeOffset.UtcNow + DiscordPresenceService.RefreshInterval;
            ((App)Application.Current).Presence.Update(MeterSettings.Load().DiscordRichPresence, _meter.GetDiscordPresence());
        }
    }

    private void OnCaptureStatusChanged(string status) => RefreshLiveMetrics(bossDamageChanged: false);
}
