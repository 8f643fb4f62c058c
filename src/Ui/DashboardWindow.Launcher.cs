using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AionDPS.Account;
using AionDPS.Aion2.Capture;
using AionDPS.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace AionDPS.Ui;

/// <summary>
/// The web launcher's bridge: the launcher WebView2 shows assets/launcher/index.html, its commands
/// reach their handlers here, and the window's states go back to it as JSON messages.
/// </summary>
public partial class DashboardWindow
{
    // The program folder is served under this host, so the page and the /assets/... paths it is
    // sent resolve to the files shipped beside the program.
    private const string LauncherHost = "launcher.a2overlay.local";
    private const int ObsPreferredPort = 17580;

    private ObsOverlayServer? _obsServer;
    private ClientWebSocket? _launcherLiveSocket;
    private bool _launcherLiveSending;

    private async Task InitializeLauncherShellAsync()
    {
        // OnDashboardLoaded runs on every Loaded event; the page is loaded once.
        if (LauncherWebView.CoreWebView2 is not null) return;
        try
        {
            await LauncherWebView.EnsureCoreWebView2Async();
            var core = LauncherWebView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.SetVirtualHostNameToFolderMapping(LauncherHost, AppContext.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += OnLauncherWebMessageReceived;
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess) ShowLauncherFailure($"A página do launcher não carregou ({e.WebErrorStatus}).");
            };
            core.Navigate($"https://{LauncherHost}/assets/launcher/index.html");
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or WebView2RuntimeNotFoundException)
        {
            ShowLauncherFailure("O WebView2 não pôde ser iniciado: " + ex.Message);
        }
    }

    private async void OnLauncherWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!LauncherWebCommand.TryParse(e.WebMessageAsJson, out var command)) return;
        // A failed service call or action answers the command that caused it instead of ending
        // the program from this async void handler.
        try { await DispatchLauncherCommandAsync(command!); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("launcher-web", $"{command!.Type}: {ex.Message}");
            ReplyLauncher(command, false, ex.Message);
        }
    }

    private async Task DispatchLauncherCommandAsync(LauncherWebCommand command)
    {
        switch (command.Type)
        {
            case "app.ready":
                _launcherShellReady = true;
                LauncherWebView.Visibility = Visibility.Visible;
                LauncherLoading.Visibility = Visibility.Collapsed;
                SendLauncherBootstrap();
                break;
            case "app.refresh": SendLauncherScope(command.String("scope") ?? ""); break;
            case "app.page": SetLauncherCurrentPage(command.String("page") ?? ""); break;
            case "window.drag":
                // DragMove throws unless the left button is still down.
                if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove();
                break;
            case "window.minimize": WindowState = WindowState.Minimized; break;
            case "window.maximize":
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                PostLauncher("window-state", new { isMaximized = WindowState == WindowState.Maximized });
                break;
            // The window closes after this message's handler returns, not while WebView2 runs it.
            case "window.close": Dispatcher.BeginInvoke(Close); break;
            case "overlay.open": _meter.ShowOverlayOnly(); break;
            case "share.start": await StartLauncherLiveShareAsync(command); break;
            case "share.stop":
            case "share.stopped":
                await StopLauncherLiveShareAsync(command, reply: command.Type == "share.stop");
                await CloseLauncherLiveSocketAsync();
                break;
            case "share.copy": CopyLauncherLiveShare(command); break;
            case "share.heartbeat": await HeartbeatLauncherLiveShareAsync(); break;
            case "live.pause": _meter.ToggleCapturePause(); SendLauncherLiveState(); break;
            case "live.reset": _meter.ClearLiveSession(); SendLauncherLiveState(); break;
            case "live.mode": _meter.SetCombatMode(command.String("mode") ?? "Damage"); SendLauncherLiveState(); break;
            case "live.scope": _meter.SetCombatScope(command.String("scope") ?? "Group"); SendLauncherLiveState(); break;
            case "live.pvp": _meter.SetPlayerCombatOnly(command.Boolean("enabled") ?? false); SendLauncherLiveState(); break;
            case "player.details": OpenLauncherPlayer(command.Int32("objectId")); break;
            case "history.refresh":
                var search = command.String("search")?.Trim();
                _launcherHistorySearch = string.IsNullOrEmpty(search) ? null : search;
                _launcherIncludeTraining = command.Boolean("includeTraining") ?? false;
                SendLauncherHistoryState();
                break;
            case "history.select": SendLauncherFight(command.Int64("id")); break;
            case "history.load": LoadLauncherFight(command.Int64("id"), command); break;
            case "history.delete": DeleteLauncherFight(command.Int64("id"), command); break;
            case "history.share": await ShareLauncherFightAsync(command); break;
            case "character.refresh": SendLauncherCharacterState(); break;
            case "character.profile": await LoadLauncherOfficialCharacterAsync(command); break;
            case "character.share": ShareLauncherOfficialCharacter(command); break;
            case "pets.refresh": SendLauncherPetState(); break;
            case "pets.pin":
                if (command.Int32("petId") is int petId) _meter.SetPetPinned(petId, command.Boolean("pinned") ?? true);
                SendLauncherPetState();
                break;
            case "map.region":
                _launcherMapRegionKey = command.String("region") ?? _launcherMapRegionKey;
                await RefreshLauncherMapAsync();
                break;
            case "map.refresh": await RefreshLauncherMapAsync(); break;
            case "timer.toggle": ToggleLauncherTimer(command); break;
            case "timer.boss.toggle": ToggleLauncherFieldBoss(command); break;
            case "timer.volume": SetLauncherTimerVolume(command); break;
            case "timer.test": TestLauncherTimer(command.String("timer") ?? ""); break;
            case "account.login": await LoginFromLauncherAsync(command, creating: false); break;
            case "account.register": await LoginFromLauncherAsync(command, creating: true); break;
            case "account.discord": await LoginWithDiscordFromLauncherAsync(command); break;
            case "account.signout":
                _account.SignOut();
                RefreshAccountUi();
                SendLauncherAccountState();
                break;
            case "settings.save": SaveLauncherSettings(command); break;
            case "obs.toggle": ToggleLauncherObs(command); break;
            case "obs.copy":
            case "obs.open":
                var url = ObsPageUrl(command.String("key"));
                if (url is null) ReplyLauncher(command, false, "Ligue as páginas do OBS primeiro.");
                else if (command.Type == "obs.copy")
                {
                    Clipboard.SetText(url);
                    ReplyLauncher(command, true, "Endereço da página copiado.");
                }
                else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                break;
            case "npcap.install":
                // The native setup downloads and runs the official installer, whose own window
                // shows its progress, and restarts the program once Npcap is found.
                ShowNpcapSetup();
                OnInstallNpcapClicked(this, new RoutedEventArgs());
                ReplyLauncher(command, true, "Baixando o instalador oficial do Npcap...");
                break;
            case "npcap.verify":
                var installed = NpcapAvailability.Detect().IsInstalled;
                ReplyLauncher(command, installed, installed ? "Npcap instalado. Reiniciando o A2 Overlay..." : "Npcap ainda não foi encontrado.");
                if (installed) RestartApplication();
                break;
            case "update.check":
                // A copy without the updater checks nothing and would answer with an empty title.
                if (!Update.UpdateService.IsConfigured || !Update.UpdateService.CanUpdate)
                {
                    ReplyLauncher(command, false, "Atualizações indisponíveis nesta cópia.");
                    break;
                }
                await CheckForUpdatesAsync(true);
                ReplyLauncher(command, true, SettingsUpdateTitle.Text);
                break;
            case "update.apply":
                if (_readyUpdate is null) ReplyLauncher(command, false, "Nenhuma atualização está pronta para instalar.");
                else Update.UpdateService.ApplyAndRestart(_readyUpdate);
                break;
            case "diagnostic.save": OnSaveDiagnosticBundleClicked(this, new RoutedEventArgs()); break;
            case "diagnostic.send":
                if (_account.Session is null)
                {
                    ReplyLauncher(command, false, "Entre na sua conta para enviar o diagnóstico.");
                    SendLauncherAccountState();
                }
                // The native handler disables its sender while it uploads, so it gets a button of
                // its own.
                else OnSendDiagnosticBundleClicked(new Button(), new RoutedEventArgs());
                break;
            case "legal.open": new LegalConsentWindow(requiresAcceptance: false) { Owner = this }.ShowDialog(); break;
            case "external.open":
                // Only web links leave the launcher, in the system browser.
                if (Uri.TryCreate(command.String("url"), UriKind.Absolute, out var link) && link.Scheme is "http" or "https")
                    Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                else ReplyLauncher(command, false, "Este link não pode ser aberto.");
                break;
        }
    }

    private void PostLauncher(string type, object? payload)
    {
        LauncherWebView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
            new { version = LauncherWebCommand.ProtocolVersion, type, payload }, LauncherJson));
    }

    private void PostLauncherState(string key, object? state)
    {
        PostLauncher("state", new { type = key, data = state });
        if (key == "live") _ = SendLiveShareFrameAsync(state);
    }

    private void ReplyLauncher(LauncherWebCommand command, bool ok, string message, object? payload = null) =>
        PostLauncher("reply", new { id = command.Id, command = command.Type, ok, message, data = payload });

    private async Task StartLauncherLiveShareAsync(LauncherWebCommand command)
    {
        if (_account.Session is null)
        {
            ReplyLauncher(command, false, "Entre na sua conta para transmitir.");
            SendLauncherAccountState();
            return;
        }
        _launcherLiveShareCancelled = false;
        var share = await _account.StartLiveShareAsync();
        // A stop that arrived while the share was being created ends it right away.
        if (_launcherLiveShareCancelled)
        {
            await _account.EndLiveShareAsync(share.Token);
            return;
        }
        _launcherLiveShare = share;
        ReplyLauncher(command, true, "Transmissão iniciada.", new { share.ShareUrl, share.ExpiresAt });
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(share.WebSocketUrl), CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or UriFormatException)
        {
            socket.Dispose();
            DiagnosticLog.Write("launcher-web", "share socket: " + ex.Message);
            return;
        }
        // The share may have been stopped while the socket was connecting.
        if (_launcherLiveShare != share)
        {
            socket.Dispose();
            return;
        }
        _launcherLiveSocket = socket;
        SendLauncherLiveState();
    }

    /// <summary>
    /// Sends one live frame to the share's socket. A frame that arrives while the last one is still
    /// being sent is dropped, since the next one replaces it.
    /// </summary>
    private async Task SendLiveShareFrameAsync(object? state)
    {
        var socket = _launcherLiveSocket;
        if (socket is null || _launcherLiveShare is null || _launcherLiveSending || socket.State != WebSocketState.Open) return;
        _launcherLiveSending = true;
        try
        {
            var frame = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state, LauncherJson));
            await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            DiagnosticLog.Write("launcher-web", "share socket: " + ex.Message);
        }
        finally
        {
            _launcherLiveSending = false;
        }
    }

    private async Task CloseLauncherLiveSocketAsync()
    {
        var socket = _launcherLiveSocket;
        _launcherLiveSocket = null;
        if (socket is null) return;
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "transmissão encerrada", CancellationToken.None);
        }
        catch (WebSocketException) { }
        socket.Dispose();
    }

    private object LauncherObsState() => new
    {
        running = _obsServer is not null,
        port = _obsServer?.Port,
        pages = ObsOverlayKeys.Select(key => new { key, label = ObsOverlayPages.Title(key), url = ObsPageUrl(key) }).ToArray(),
    };

    private string? ObsPageUrl(string? key) =>
        _obsServer is null || !ObsOverlayKeys.Contains(key) ? null : $"http://127.0.0.1:{_obsServer.Port}/{key}";

    private void ToggleLauncherObs(LauncherWebCommand command)
    {
        if (_obsServer is not null)
        {
            _obsServer.Dispose();
            _obsServer = null;
            ReplyLauncher(command, true, "Páginas do OBS desligadas.");
        }
        else
        {
            // Each request is answered on the UI thread, where the launcher states are built.
            var server = new ObsOverlayServer(path => Dispatcher.InvokeAsync(() => ObsOverlayPages.Render(path, LauncherObsSource)).Task);
            try
            {
                server.Start(ObsPreferredPort);
            }
            catch (IOException ex)
            {
                server.Dispose();
                ReplyLauncher(command, false, ex.Message);
                return;
            }
            _obsServer = server;
            ReplyLauncher(command, true, $"Páginas do OBS ligadas na porta {server.Port}.");
        }
        SendLauncherSettingsState();
    }

    private object? LauncherObsSource(string scope) => scope switch
    {
        "live" => LauncherLiveState(),
        "home" => LauncherHomeState(),
        _ => LauncherPetState(),
    };
}
