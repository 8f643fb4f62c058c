/*
 * Runs the dashboard window's startup and its home page. On load it plays a staggered intro
 * animation and initializes the launcher shell. It then does one-time startup work: it starts
 * automatic update checks, prompts for packet-capture setup when the driver is missing, and
 * validates and syncs the account session while ignoring network failures. The home page first
 * tries a WebView2 view of a remote home URL and filters every navigation that view attempts. If
 * that view cannot start or a page fails, a native home takes its place. The native home is built
 * from the newest recognized non-training fight, with totals, an 18-point damage chart, the
 * player's own share and a comparison with an earlier attempt on the same target.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AionDPS.Account;
using AionDPS.Aion2.Capture;
using AionDPS.History;
using AionDPS.Update;
using UiColor = System.Windows.Media.Color;
using Forms = System.Windows.Forms;
using Velopack;

namespace AionDPS.Ui;

public partial class DashboardWindow : System.Windows.Window
{
    /// <summary>
    /// The intro and shell setup run on every Loaded event, but the work after the _startupTasksRan
    /// check runs only the first time. Account and home refreshes at the end run whether validation
    /// succeeded, failed or hit a network error.
    /// </summary>
    private async void OnDashboardLoaded(object sender, RoutedEventArgs e)
    {
        // ??= keeps an update this window already holds and only takes UpdateService's pending one
        // when none is recorded.
        _readyUpdate ??= UpdateService.PendingUpdate;
        PlayOpeningMotion();
        await InitializeLauncherShellAsync();
        if (_startupTasksRan) return;

        _startupTasksRan = true;
        if (MeterSettings.Load().CheckForUpdates)
        {
            _automaticUpdateTimer.Start();
            // The first check is fire-and-forget, so load continues without waiting for it; it
            // uses the same announceCurrent: false as the timer ticks.
            _ = CheckForUpdatesAsync(announceCurrent: false);
        }
        if (!NpcapAvailability.Detect().IsInstalled)
        {
            ShowNpcapSetup();
        }
        // Only HttpRequestException and TaskCanceledException are absorbed; any other exception
        // escapes this async void handler.
        try
        {
            if (await _account.ValidateSessionAsync())
            {
                await TrySyncCurrentDataAsync();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Keep the local companion usable while the account API is unavailable or times out.
        }
        RefreshAccountUi();
        RefreshHomeDashboard();
    }

    /// <summary>
    /// Only updateBusy decides the result, so checks keep running on each tick even after an update
    /// is ready.
    /// </summary>
    internal static bool ShouldRunAutomaticUpdateCheck(bool updateBusy, bool updateReady) => !updateBusy;

    /// <summary>
    /// All three conditions must hold; the time test is inclusive, so now equal to nextRefresh
    /// already returns true.
    /// </summary>
    internal static bool ShouldRepublishUpdateReady(
        bool updateReady,
        bool launcherShellReady,
        DateTimeOffset now,
        DateTimeOffset nextRefresh) => updateReady && launcherShellReady && now >= nextRefresh;

    private async void OnAutomaticUpdateTimerTick(object? sender, EventArgs e)
    {
        // A tick that arrives while a check is still running is skipped rather than queued.
        if (!ShouldRunAutomaticUpdateCheck(_updateBusy, _readyUpdate is not null)) return;
        await CheckForUpdatesAsync(announceCurrent: false);
    }

    private void PlayOpeningMotion()
    {
        // The flag makes a repeated Loaded event leave the finished intro alone instead of
        // restarting it.
        if (_openingMotionPlayed) return;
        _openingMotionPlayed = true;

        // With client-area animation turned off, every animated property is set straight to its
        // end value.
        if (!SystemParameters.ClientAreaAnimation)
        {
            DashboardShell.Opacity = SidebarPanel.Opacity = MainSurface.Opacity = 1;
            DashboardScale.ScaleX = DashboardScale.ScaleY = 1;
            SidebarOffset.X = MainSurfaceOffset.X = 0;
            return;
        }

        // The parts are staggered: the shell starts at 0 ms, the sidebar at 70 ms and the main
        // surface at 130 ms. The main surface finishes last, at 130 + 520 = 650 ms.
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        DashboardShell.BeginAnimation(UIElement.OpacityProperty, Motion(0, 1, 360, 0, ease));
        DashboardScale.BeginAnimation(ScaleTransform.ScaleXProperty, Motion(0.975, 1, 520, 0, ease));
        DashboardScale.BeginAnimation(ScaleTransform.ScaleYProperty, Motion(0.975, 1, 520, 0, ease));

        SidebarPanel.BeginAnimation(UIElement.OpacityProperty, Motion(0, 1, 360, 70, ease));
        SidebarOffset.BeginAnimation(TranslateTransform.XProperty, Motion(-18, 0, 480, 70, ease));
        MainSurface.BeginAnimation(UIElement.OpacityProperty, Motion(0, 1, 400, 130, ease));
        MainSurfaceOffset.BeginAnimation(TranslateTransform.XProperty, Motion(22, 0, 520, 130, ease));
    }

    /// <summary>
    /// BeginTime delays the start, and HoldEnd keeps the final value once the animation finishes.
    /// </summary>
    private static System.Windows.Media.Animation.DoubleAnimation Motion(
        double from,
        double to,
        int durationMs,
        int delayMs,
        System.Windows.Media.Animation.IEasingFunction ease) => new(from, to, TimeSpan.FromMilliseconds(durationMs))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = ease,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };

    private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down, so other buttons are ignored.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void ApplyDashboardTheme(bool dark)
    {
        // Each key in the window's Resources is overwritten with a new SolidColorBrush parsed from
        // its hex string. A malformed string would make ColorConverter throw.
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Ink"] = "#F4F0ED", ["Muted"] = "#B3ABA6", ["Surface"] = "#171513", ["Card"] = "#211E1C",
            ["Accent"] = "#D65B47", ["AccentSoft"] = "#3C2722", ["Sidebar"] = "#121110",
            ["DashboardElevated"] = "#282421", ["DashboardShell"] = "#0E0D0C", ["DashboardSubtle"] = "#302B28",
            ["DashboardHover"] = "#39322F", ["DashboardBorder"] = "#4D4540", ["DashboardDivider"] = "#39332F",
            ["DashboardFaint"] = "#908781", ["DashboardSuccessSoft"] = "#203529"
        })
        {
            Resources[key] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
        }
    }

    internal void SetLauncherThemeForPreview(bool dark) => ApplyDashboardTheme(dark: true);

    private void OnOpenMeterClicked(object sender, RoutedEventArgs e) => ShowLiveCombatPage();
    private void OnShowHomeClicked(object sender, RoutedEventArgs e) => ShowHomePage();

    public void ShowHomePage()
    {
        // The remote page is selected first. The WebView is set up once; later calls only navigate
        // again.
        SelectPage(RemoteHomeContent, HomeNavButton);
        if (_remoteHomeInitialized) NavigateRemoteHome();
        else _ = InitializeRemoteHomeAsync();
    }

    /// <summary>
    /// If EnsureCoreWebView2Async throws, _remoteHomeInitialized stays false, so the next
    /// ShowHomePage tries setup again before the native fallback is shown.
    /// </summary>
    private async Task InitializeRemoteHomeAsync()
    {
        if (_remoteHomeInitialized) return;
        try
        {
            await RemoteHomeView.EnsureCoreWebView2Async();
            _remoteHomeInitialized = true;
            // The context menu, dev tools, status bar and zoom are turned off for the embedded
            // home.
            RemoteHomeView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            RemoteHomeView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            RemoteHomeView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            RemoteHomeView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            NavigateRemoteHome();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            ShowNativeHomeFallback();
        }
    }

    private void NavigateRemoteHome()
    {
        if (!_remoteHomeInitialized) return;
        // The environment variable overrides the production URL. A base that already contains '?'
        // gets its extra parameters after '&'.
        var baseUrl = Environment.GetEnvironmentVariable("A2_LAUNCHER_HOME_URL") ?? ProductionHomeUrl;
        var separator = baseUrl.Contains('?') ? "&" : "?";
        // The loading panel stays up and the view stays hidden until NavigationCompleted reports
        // success.
        RemoteHomeLoading.Visibility = Visibility.Visible;
        RemoteHomeView.Visibility = Visibility.Collapsed;
        // fresh carries Unix seconds, so navigations made in different seconds use distinct URLs.
        RemoteHomeView.Source = new Uri($"{baseUrl}{separator}theme=dark&app={Uri.EscapeDataString(AppVersion.Text)}&fresh={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
    }

    private void OnRemoteHomeNavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // An address that does not parse as absolute is cancelled outright.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) { e.Cancel = true; return; }
        // a2overlay links are in-app commands: the host picks the page. An unknown host is
        // cancelled and does nothing.
        if (uri.Scheme.Equals("a2overlay", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            switch (uri.Host.ToLowerInvariant())
            {
                case "live": ShowLiveCombatPage(); break;
                case "history": ShowHistoryPage(); break;
                case "timer": ShowTimerPage(); break;
            }
            return;
        }
        // && binds tighter than ||, so about: pages pass even if the home URL does not parse.
        // Other pages must match the home's scheme, host and port and sit under the home's
        // directory. For a home path /app/index.html the prefix is /app/, so /app/stats passes and
        // /other does not.
        var allowed = Uri.TryCreate(Environment.GetEnvironmentVariable("A2_LAUNCHER_HOME_URL") ?? ProductionHomeUrl, UriKind.Absolute, out var home)
            && uri.Scheme == home.Scheme && uri.Host == home.Host && uri.Port == home.Port && uri.AbsolutePath.StartsWith(home.AbsolutePath[..(home.AbsolutePath.LastIndexOf('/') + 1)], StringComparison.OrdinalIgnoreCase)
            || uri.Scheme == "about";
        if (allowed) return;
        e.Cancel = true;
        // A blocked http or https page opens in the default browser through shell execute; other
        // schemes are simply dropped.
        if (uri.Scheme is "https" or "http")
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void OnRemoteHomeNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // A link the view cancelled (an app command, or a page opened in the browser) leaves the
        // shown home as it is.
        if (!e.IsSuccess && e.WebErrorStatus == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled
            && RemoteHomeView.Visibility == Visibility.Visible) return;
        // Any failure other than the cancel case above switches to the native home.
        if (!e.IsSuccess) ShowNativeHomeFallback();
        else { RemoteHomeLoading.Visibility = Visibility.Collapsed; RemoteHomeView.Visibility = Visibility.Visible; }
    }

    private void ShowNativeHomeFallback()
    {
        RemoteHomeView.Visibility = Visibility.Collapsed;
        RemoteHomeLoading.Visibility = Visibility.Collapsed;
        // The page only switches when the remote home is the current page, so a late failure does
        // not pull the user away from another page.
        if (RemoteHomeContent.Visibility == Visibility.Visible)
        {
            SelectPage(HomeContent, HomeNavButton);
            RefreshHomeDashboard();
        }
    }

    private void RefreshHomeDashboard()
    {
        var npcap = NpcapAvailability.Detect();
        var settings = MeterSettings.Load();
        // An empty or whitespace hotkey shows the disabled label instead of an overlay shortcut.
        HomeHotkeyText.Text = string.IsNullOrWhiteSpace(settings.HotkeyHideUi) ? "Atalho desativado" : "Overlay: " + settings.HotkeyHideUi;
        HomeNpcapText.Text = npcap.IsInstalled ? "Npcap instalado" : "Npcap não instalado";
        HomeNpcapDot.Fill = new SolidColorBrush(npcap.IsInstalled ? UiColor.FromRgb(97, 166, 111) : UiColor.FromRgb(214, 95, 80));
        HomeVersionText.Text = "Versão " + AppVersion.Text;

        var fights = _meter.QueryFightHistory()
            .Where(fight => !fight.IsTraining && fight.IsRecognizedEncounter)
            .ToList();
        // The first entry from QueryFightHistory is taken as the latest, so that method's ordering
        // decides which fight is shown.
        var latest = fights.FirstOrDefault();
        _homeLatestFight = latest;
        var latestDetail = latest is null ? null : _meter.LoadFightHistory(latest.Id);
        // A fight whose detail fails to load is treated like no fight. The chart points are
        // cleared so an older curve does not linger.
        if (latest is null || latestDetail is null)
        {
            HomeLastFightEmpty.Visibility = Visibility.Visible;
            HomeLastFightPanel.Visibility = Visibility.Collapsed;
            HomePerformanceEmpty.Visibility = Visibility.Visible;
            HomePerformancePanel.Visibility = Visibility.Collapsed;
            HomeFightChartLine.Points = new PointCollection();
            HomeFightChartArea.Points = new PointCollection();
            return;
        }

        HomeLastFightEmpty.Visibility = Visibility.Collapsed;
        HomeLastFightPanel.Visibility = Visibility.Visible;
        HomeFightName.Text = latest.DisplayTargetName;
        HomeFightMeta.Text = $"{latest.DungeonDisplay} · {latest.StartedAt:dd/MM/yyyy HH:mm} · {latest.DurationDisplay}";
        HomeFightType.Text = latest.TypeDisplay.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        HomeFightDamage.Text = PlayerRow.Compact(latest.TotalDamage);
        // Duration is clamped to at least 1 s. For example, 5000 damage over 0.4 s divides by 1
        // and shows 5000 DPS.
        var seconds = Math.Max(latest.Duration.TotalSeconds, 1);
        HomeFightDps.Text = PlayerRow.Compact((long)Math.Round(latest.TotalDamage / seconds));
        HomeFightPlayers.Text = latest.ParticipantCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        UpdateHomeFightChart(latestDetail);

        // The IsSelf flag is preferred; matching on the summary's SelfName is the fallback.
        var selfRow = latestDetail.Participants.FirstOrDefault(participant => participant.IsSelf)
            ?? latestDetail.Participants.FirstOrDefault(participant => participant.Name == latest.SelfName);
        if (selfRow is null)
        {
            HomePerformanceEmpty.Visibility = Visibility.Visible;
            HomePerformancePanel.Visibility = Visibility.Collapsed;
            return;
        }
        HomePerformanceEmpty.Visibility = Visibility.Collapsed;
        HomePerformancePanel.Visibility = Visibility.Visible;
        // The share is 0 when the total is 0 or less, and is clamped to 0–100. For example, 3000
        // of 12000 gives 25.0.
        var share = latest.TotalDamage <= 0 ? 0 : Math.Clamp(selfRow.Damage * 100d / latest.TotalDamage, 0, 100);
        HomeShareText.Text = share.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "%";
        HomeShareBar.Value = share;
        // A stored Dps value is preferred; otherwise the DPS is damage divided by the clamped
        // seconds.
        HomeSelfDps.Text = PlayerRow.Compact((long)Math.Round(selfRow.Dps ?? selfRow.Damage / seconds));
        HomeSelfDamage.Text = PlayerRow.Compact(selfRow.Damage);
        // Older fights on the same target (case-insensitive) are loaded one by one. Because
        // FirstOrDefault is deferred, loading stops at the first fight that has a self row.
        var previous = fights.Skip(1)
            .Where(fight => string.Equals(fight.TargetName, latest.TargetName, StringComparison.OrdinalIgnoreCase))
            .Select(fight => _meter.LoadFightHistory(fight.Id))
            .Where(fight => fight is not null)
            .Select(fight => fight!.Participants.FirstOrDefault(participant => participant.IsSelf))
            .FirstOrDefault(participant => participant is not null);
        // Both values must exist and the earlier one must be positive. For example, 1200 against
        // 1000 gives ▲ 20.0%.
        if (previous?.Dps is > 0 && selfRow.Dps is { } currentDps)
        {
            var delta = (currentDps - previous.Dps.Value) * 100d / previous.Dps.Value;
            HomeComparisonText.Text = $"{(delta >= 0 ? "▲" : "▼")} {Math.Abs(delta):0.0}% vs. tentativa anterior";
            HomeComparisonText.Foreground = new SolidColorBrush(delta >= 0 ? UiColor.FromRgb(94, 159, 107) : UiColor.FromRgb(212, 83, 63));
        }
        else
        {
            HomeComparisonText.Text = "Sem comparação anterior";
            HomeComparisonText.Foreground = new SolidColorBrush(UiColor.FromRgb(142, 135, 131));
        }
    }
    private void UpdateHomeFightChart(FightDetail detail)
    {
        var durationSeconds = Math.Max(detail.Summary.Duration.TotalSeconds, 1);
        // Example: a 90 s fight gives 5 s buckets, and a hit at 47 s maps to 47 / 90 × 18 = 9.4,
        // which is bucket 9.
        var bucketSeconds = durationSeconds / 18;
        var damageByBucket = new double[18];
        foreach (var hit in detail.Events.Where(hit => !hit.IsHeal && hit.Amount > 0))
        {
            // The clamp puts hits at or past the end into bucket 17 and hits stamped before the
            // start into bucket 0.
            var bucket = Math.Clamp((int)((hit.Timestamp - detail.Summary.StartedAt).TotalSeconds / durationSeconds * 18), 0, 17);
            // Each bucket sums damage per second, since every amount is divided by the bucket
            // width; the width is kept at least 0.1 s.
            damageByBucket[bucket] += hit.Amount / Math.Max(bucketSeconds, 0.1);
        }
        // Peak is at least 1, so an all-zero chart draws a flat line at y 72 without dividing by
        // zero.
        var peak = Math.Max(damageByBucket.DefaultIfEmpty(0).Max(), 1);
        var points = new PointCollection();
        // x spreads 0 to 360 over 17 gaps, and y runs from 72 (no damage) up to 8 at the peak.
        for (var index = 0; index < damageByBucket.Length; index++) points.Add(new System.Windows.Point(index * 360d / 17, 72 - damageByBucket[index] / peak * 64));
        HomeFightChartLine.Points = points;
        // The area copies the line and closes it along y 78, from x 360 back to x 0.
        HomeFightChartArea.Points = new PointCollection(points) { new(360, 78), new(0, 78) };
    }

    private void OnHomeFightDetailsClicked(object sender, RoutedEventArgs e)
    {
        if (_homeLatestFight is null) { ShowHistoryPage(); return; }
        // The Id is read before the history page is shown. If no list item matches it, nothing is
        // selected.
        var fightId = _homeLatestFight.Id;
        ShowHistoryPage();
        HistoryFightList.SelectedItem = HistoryFightList.Items.OfType<FightSummary>().FirstOrDefault(fight => fight.Id == fightId);
        HistoryFightList.ScrollIntoView(HistoryFightList.SelectedItem);
    }
}
