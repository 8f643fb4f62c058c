/*
 * Keeps the dashboard's boss and event timers current and runs its account sign-in and data sync
 * UI. The three refresh methods read the meter's field-boss snapshots or the event schedule and
 * update countdown labels. They raise each alert once by remembering, in window fields, the last
 * alerted return time, alive state or event start. The checkAlert flag lets a caller refresh
 * labels and tracking state without firing any notification. The account handlers open the auth
 * overlay, validate input, and sign in by e-mail or Discord through the account service. They then
 * call RefreshAccountUi before TrySyncCurrentDataAsync, which uploads data only while a session
 * exists.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using AionDPS.Account;
using AionDPS.Aion2;
using AionDPS.Aion2.Research;
using AionDPS.History;
using AionDPS.Schedule;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    private void RefreshFieldBossAlerts(bool checkAlert)
    {
        // Tags each reading with its snapshot's MapId, then groups by boss id and keeps the last
        // item, so a boss reported by two snapshots is handled once with the later snapshot's map;
        // e.g. id 7 in snapshots A then B keeps only B's entry.
        var entries = _meter.GetFieldBossSnapshots().SelectMany(snapshot => snapshot.Entries.Select(reading => new { snapshot.MapId, Reading = reading }))
            .GroupBy(item => item.Reading.Id).Select(group => group.Last()).ToArray();
        // With no readings the method returns before touching _lastFieldBossAlive or
        // _lastFieldBossUpcomingAlert.
        if (entries.Length == 0) return;
        foreach (var item in entries)
        {
            var reading = item.Reading;
            // known is false the first time a boss id is seen; ShouldNotifyFieldBoss
            // receives both values so it can tell a first sighting from a real alive transition.
            var known = _lastFieldBossAlive.TryGetValue(reading.Id, out var wasAlive);
            // Notifications are on unless the id is in the disabled set; muted bosses are still
            // tracked below so their state stays current.
            var enabled = !_disabledFieldBossNotifications.Contains(reading.Id);
            // The catalog entry is used only when its map matches the reading's map; otherwise a
            // placeholder entry built from the id and map helpers gives the notification a name,
            // map label and abyss tag.
            var boss = FieldBossCatalog.All.TryGetValue(reading.Id, out var knownBoss) && knownBoss.MapId == item.MapId ? knownBoss : new FieldBossCatalogEntry
            {
                Id = reading.Id,
                MapId = item.MapId,
                Name = $"Chefe de campo #{reading.Id}",
                Map = FieldBossMapName(item.MapId),
                Tag = FieldBossIsAbyss(item.MapId) ? "Abismo" : ""
            };
            var now = DateTimeOffset.UtcNow;
            // The upcoming-return alert is considered only when a return time can be resolved; a
            // null result skips straight to the alive check.
            if (ResolveFieldBossReturnAt(item.MapId, reading, now) is { } upcoming)
            {
                var unix = upcoming.ToUnixTimeMilliseconds();
                // A missing entry leaves alerted at 0, which is passed on as null to mean never
                // alerted; the stored value is the return time in Unix milliseconds, so it can be
                // compared with the same upcoming time on later ticks.
                _lastFieldBossUpcomingAlert.TryGetValue(reading.Id, out var alerted);
                var timeLeft = upcoming - now;
                if (checkAlert && ShouldNotifyUpcomingFieldBoss(enabled, reading.Alive, timeLeft, alerted == 0 ? null : alerted, unix))
                {
                    // The return time is recorded before the notification is shown, so the next
                    // tick sees it as already alerted.
                    _lastFieldBossUpcomingAlert[reading.Id] = unix;
                    ShowUpcomingFieldBossNotification(boss, timeLeft);
                }
            }
            if (checkAlert && ShouldNotifyFieldBoss(known, wasAlive, reading.Alive, enabled)) ShowFieldBossNotification(boss, false);
            // Alive state is saved even when checkAlert is false or the boss is muted, so a later
            // enabled check compares against the latest reading rather than a stale one.
            _lastFieldBossAlive[reading.Id] = reading.Alive;
        }
    }

    private void RefreshRiftTimer(bool checkAlert)
    {
        // Uses the brazil display zone as both zones for NextAfter, while the Shugo timer also
        // passes the na-east server zone.
        var configuredRift = EventSchedule.Events.FirstOrDefault(item => item.Id == "rift_portals");
        // Without a schedule entry only the two time labels change; the state label and alert
        // tracking are left as they were.
        if (configuredRift is null)
        {
            RiftNextTimeText.Text = "Horário indisponível"; RiftCountdownText.Text = "--:--:--";
            return;
        }
        var clientZone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, clientZone);
        var nextRift = EventSchedule.NextAfter(configuredRift, now, clientZone, clientZone);
        // When no next occurrence is found, all labels keep their previous text.
        if (nextRift is null) return;
        var timeLeft = nextRift.Start - now;
        RiftNextTimeText.Text = $"Próxima: {nextRift.Start:HH:mm}";
        // Hours come from TotalHours, so spans over a day keep counting up, e.g. 26 h 5 min 3 s
        // shows "em 26:05:03"; zero or negative time shows "agora".
        RiftCountdownText.Text = timeLeft.TotalSeconds > 0 ? $"em {(int)timeLeft.TotalHours:00}:{timeLeft.Minutes:00}:{timeLeft.Seconds:00}" : "agora";
        var enabled = _riftTimerEnabled;
        RiftTimerStateText.Text = enabled ? "ALERTA ATIVO · 5 MIN ANTES" : "ALERTA DESATIVADO";
        RiftTimerStateText.Foreground = new SolidColorBrush(enabled ? Color.FromRgb(0x61,0xA6,0x6F) : Color.FromRgb(0x8E,0x87,0x83));
        // Alerts fire only while 0 < timeLeft <= AlertLead, and _lastRiftAlertStart holds the
        // start already announced, so repeated ticks inside that window alert once per occurrence.
        if (checkAlert && enabled && timeLeft > TimeSpan.Zero && timeLeft <= ScheduleEntry.AlertLead && _lastRiftAlertStart != nextRift.Start)
        {
            _lastRiftAlertStart = nextRift.Start; ShowRiftNotification(false);
        }
    }

    private void RefreshShugoTimer(bool checkAlert)
    {
        var configuredFestival = EventSchedule.Events.FirstOrDefault(item => item.Id == "shugo_festa");
        if (configuredFestival is null)
        {
            ShugoNextTimeText.Text = "Horário indisponível"; ShugoCountdownText.Text = "--:--:--";
            return;
        }
        var serverZone = EventSchedule.ResolveTimeZone(EventSchedule.ServerRegion("na-east").TimeZoneId);
        var clientZone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, clientZone);
        // The na-east server zone and the brazil display zone are passed separately here, unlike
        // the rift timer, which passes the display zone for both.
        var nextFestival = EventSchedule.NextAfter(configuredFestival, now, serverZone, clientZone);
        if (nextFestival is null) return;
        var timeLeft = nextFestival.Start - now;
        ShugoNextTimeText.Text = $"Próximo: {nextFestival.Start:HH:mm}";
        ShugoCountdownText.Text = timeLeft.TotalSeconds > 0 ? $"em {(int)timeLeft.TotalHours:00}:{timeLeft.Minutes:00}:{timeLeft.Seconds:00}" : "agora";
        var enabled = _shugoTimerEnabled;
        ShugoTimerStateText.Text = enabled ? "ALERTA ATIVO · 5 MIN ANTES" : "ALERTA DESATIVADO";
        ShugoTimerStateText.Foreground = new SolidColorBrush(enabled ? Color.FromRgb(0x61,0xA6,0x6F) : Color.FromRgb(0x8E,0x87,0x83));
        // A separate _lastShugoAlertStart means rift and Shugo alerts are deduplicated
        // independently.
        if (checkAlert && enabled && timeLeft > TimeSpan.Zero && timeLeft <= ScheduleEntry.AlertLead && _lastShugoAlertStart != nextFestival.Start)
        {
            _lastShugoAlertStart = nextFestival.Start; ShowShugoNotification(false);
        }
    }

    private void OnUserButtonClicked(object sender, RoutedEventArgs e) => UserMenuPopup.IsOpen = !UserMenuPopup.IsOpen;

    private void OnUserLoginMenuClicked(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        // Visitors get the login form; signed-in users go straight to their account page.
        if (_account.Session is null) ShowAuthentication();
        else ShowAccountPage();
    }

    private void OnUserAccountMenuClicked(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        ShowAccountPage();
    }

    private void OnUserSettingsMenuClicked(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        ShowSettingsPage();
    }

    private void OnUserLogoutMenuClicked(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        _account.SignOut();
        // The session is cleared first so RefreshAccountUi redraws the header in visitor state
        // before the account page appears.
        RefreshAccountUi();
        ShowAccountPage();
    }

    private void ShowAuthentication(bool creating = false)
    {
        // The mode flag is set before RefreshAuthenticationMode, which reads it; the status text
        // is reset to the default optional-account message.
        _creatingAccount = creating;
        AuthOverlay.Visibility = Visibility.Visible;
        UserMenuPopup.IsOpen = false;
        AuthStatusTitle.Text = "Conta opcional";
        AuthStatusText.Text = "Você continuará com acesso ao medidor mesmo sem entrar.";
        RefreshAuthenticationMode();
        // Focus is queued at Input priority rather than called directly, so it runs after this
        // handler returns; create mode focuses the name box and login mode the e-mail box.
        _ = Dispatcher.BeginInvoke(() => (creating ? AuthNameBox : AuthEmailBox).Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void ShowAuthenticationForPreview(bool creating)
    {
        ShowAuthentication(creating);
    }

    /// <summary>
    /// Fills all four auth fields with fixed sample values without changing the mode or running
    /// validation.
    /// </summary>
    public void FillAuthenticationPreview()
    {
        AuthNameBox.Text = "Marina";
        AuthEmailBox.Text = "marina@exemplo.example";
        AuthPasswordBox.Password = "senha-segura";
        AuthConfirmBox.Password = "senha-segura";
    }

    private void RefreshAuthenticationMode()
    {
        AuthTitle.Text = _creatingAccount ? "Crie sua conta" : "Entrar no A2 Overlay";
        AuthSubtitle.Text = _creatingAccount ? "Salve seu histórico e seus personagens no seu painel." : "Acesse seu painel e seus dados salvos.";
        AuthActionButton.Content = _creatingAccount ? "Criar conta" : "Entrar com e-mail";
        AuthNamePanel.Visibility = _creatingAccount ? Visibility.Visible : Visibility.Collapsed;
        AuthConfirmPanel.Visibility = _creatingAccount ? Visibility.Visible : Visibility.Collapsed;
        // In create mode the confirm column gets a 10-pixel gap and star width; in login mode both
        // widths drop to 0.
        AuthConfirmGap.Width = _creatingAccount ? new GridLength(10) : new GridLength(0);
        AuthConfirmColumn.Width = _creatingAccount ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The tab backgrounds swap so the active tab gets the tinted brush and the other one
        // white.
        AuthLoginTab.Background = _creatingAccount ? Brushes.White : new SolidColorBrush(Color.FromRgb(0xF0, 0xDD, 0xD8));
        AuthCreateTab.Background = _creatingAccount ? new SolidColorBrush(Color.FromRgb(0xF0, 0xDD, 0xD8)) : Brushes.White;
    }

    private void OnAuthLoginTabClicked(object sender, RoutedEventArgs e)
    {
        _creatingAccount = false;
        RefreshAuthenticationMode();
        AuthEmailBox.Focus();
    }

    private void OnAuthCreateTabClicked(object sender, RoutedEventArgs e)
    {
        _creatingAccount = true;
        RefreshAuthenticationMode();
        AuthNameBox.Focus();
    }

    private void OnCloseAuthClicked(object sender, RoutedEventArgs e) => AuthOverlay.Visibility = Visibility.Collapsed;

    private async void OnAuthActionClicked(object sender, RoutedEventArgs e)
    {
        var email = AuthEmailBox.Text.Trim();
        // Checks run in order: name (create only), e-mail, password length, confirmation (create
        // only). The first failure sets the status, focuses that field and returns before any
        // network call.
        if (_creatingAccount && AuthNameBox.Text.Trim().Length < 2)
        {
            SetAuthStatus("Informe seu nome", "Use pelo menos 2 caracteres para o nome do perfil.");
            AuthNameBox.Focus();
            return;
        }
        if (!email.Contains('@') || !email.Contains('.', StringComparison.Ordinal))
        {
            SetAuthStatus("Confira o e-mail", "Informe um endereço de e-mail válido.");
            AuthEmailBox.Focus();
            return;
        }
        if (AuthPasswordBox.Password.Length < 8)
        {
            SetAuthStatus("Senha muito curta", "A senha precisa ter pelo menos 8 caracteres.");
            AuthPasswordBox.Focus();
            return;
        }
        if (_creatingAccount && AuthPasswordBox.Password != AuthConfirmBox.Password)
        {
            SetAuthStatus("As senhas não coincidem", "Digite a mesma senha nos dois campos.");
            AuthConfirmBox.Focus();
            return;
        }

        // The button stays disabled for the whole request; the finally block re-enables it after
        // success or a handled failure.
        AuthActionButton.IsEnabled = false;
        SetAuthStatus("Conectando…", "Aguarde enquanto acessamos sua conta com segurança.");
        try
        {
            // The returned value is discarded; success means no exception, and the new session is
            // read later by RefreshAccountUi.
            _ = _creatingAccount
                ? await _account.RegisterAsync(AuthNameBox.Text.Trim(), email, AuthPasswordBox.Password)
                : await _account.LoginAsync(email, AuthPasswordBox.Password);
            // Passwords are cleared only on success, so a failed attempt keeps them for retry.
            AuthPasswordBox.Clear();
            AuthConfirmBox.Clear();
            AuthOverlay.Visibility = Visibility.Collapsed;
            RefreshAccountUi();
            // Sync runs after the UI refresh and swallows its own network errors, so a failed
            // upload still lets the account page open.
            await TrySyncCurrentDataAsync();
            ShowAccountPage();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // A timeout, which surfaces as TaskCanceledException, gets a fixed message; the other
            // caught types show their own message. Other exception types are not caught here.
            SetAuthStatus("Não foi possível entrar", exception is TaskCanceledException ? "O servidor demorou para responder. Tente novamente." : exception.Message);
        }
        finally
        {
            AuthActionButton.IsEnabled = true;
        }
    }

    private void OnAuthDiscordClicked(object sender, RoutedEventArgs e) => _ = StartDiscordFlowAsync();

    private void OnUserDiscordMenuClicked(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        _ = StartDiscordFlowAsync();
    }

    /// <summary>
    /// Serves both sign-in and linking: the title depends on whether a session exists. The
    /// authorization URL opens in the default browser through shell execute. The state returned by
    /// the start call is then awaited before the same refresh, sync and account-page sequence used
    /// by e-mail login.
    /// </summary>
    private async Task StartDiscordFlowAsync()
    {
        AuthOverlay.Visibility = Visibility.Visible;
        AuthTitle.Text = _account.Session is null ? "Entrar com Discord" : "Vincular Discord";
        AuthSubtitle.Text = "Autorize o A2 Overlay na página oficial do Discord.";
        SetAuthStatus("Abrindo o Discord…", "Conclua a autorização no navegador. Esta janela será atualizada automaticamente.");
        AuthDiscordButton.IsEnabled = false;
        AuthActionButton.IsEnabled = false;
        try
        {
            var start = await _account.StartDiscordAsync();
            _ = Process.Start(new ProcessStartInfo(start.AuthorizationUrl) { UseShellExecute = true });
            await _account.WaitForDiscordAsync(start.State);
            AuthOverlay.Visibility = Visibility.Collapsed;
            RefreshAccountUi();
            await TrySyncCurrentDataAsync();
            ShowAccountPage();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or TimeoutException)
        {
            SetAuthStatus("Não foi possível conectar o Discord", exception.Message);
        }
        finally
        {
            AuthDiscordButton.IsEnabled = true;
            AuthActionButton.IsEnabled = true;
        }
    }

    private void RefreshAccountUi()
    {
        var user = _account.Session?.User;
        // Sets the next presence update to the earliest possible time, so any check against the
        // current time treats it as already due.
        _nextPresenceUpdate = DateTimeOffset.MinValue;
        var signedIn = user is not null;
        UserButtonText.Text = signedIn ? user!.DisplayName : "Registre-se ou faça login";
        // The initial is the upper-cased first character of the display name; visitors get "V".
        UserMenuInitial.Text = signedIn ? user!.DisplayName[..1].ToUpperInvariant() : "V";
        UserMenuName.Text = signedIn ? user!.DisplayName : "Visitante";
        UserMenuSubtitle.Text = signedIn ? user!.Email : "Registre-se ou faça login";
        UserLoginMenuText.Text = signedIn ? "Abrir minha conta" : "Entrar ou criar conta";
        UserLogoutMenuButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // The Discord menu item is shown only to signed-in users whose account is not yet linked.
        UserDiscordMenuButton.Visibility = signedIn && !user!.DiscordLinked ? Visibility.Visible : Visibility.Collapsed;
        // A single BitmapImage from an absolute avatar URL is shared by the header and menu
        // images. Otherwise the header shows the app logo from the site of origin and the menu
        // shows the initial letter.
        if (signedIn && Uri.TryCreate(user!.DiscordAvatarUrl, UriKind.Absolute, out var avatarUri))
        {
            var avatar = new System.Windows.Media.Imaging.BitmapImage(avatarUri);
            UserAvatarImage.Source = avatar;
            UserMenuAvatarImage.Source = avatar;
            UserMenuAvatarImage.Visibility = Visibility.Visible;
            UserMenuInitial.Visibility = Visibility.Collapsed;
        }
        else
        {
            UserAvatarImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://siteoforigin:,,,/assets/app/a2-overlay-logo.png", UriKind.Absolute));
            UserMenuAvatarImage.Source = null;
            UserMenuAvatarImage.Visibility = Visibility.Collapsed;
            UserMenuInitial.Visibility = Visibility.Visible;
        }
        AccountModule.SetAccount(user);
    }

    private async Task TrySyncCurrentDataAsync()
    {
        // Without a session nothing is uploaded. The three uploads run in order (characters,
        // battles, preferences), each awaited, so a caught failure in one skips the rest.
        if (_account.Session is null) return;
        try
        {
            var detailed = Aion2CharacterStore.Load(Aion2CharacterStore.DefaultPath);
            // Detailed equipment, skills and Daevanion boards are attached only to the snapshot
            // whose server id matches and whose name matches ignoring case; e.g. a saved "Foo" on
            // server 1 matches snapshot "foo" on server 1. Every other snapshot gets empty arrays.
            var characters = _meter.GetCharacterChecklistSnapshots().Select(snapshot => (object)new
            {
                snapshot.Name,
                snapshot.ClassCode,
                snapshot.Level,
                snapshot.ServerId,
                snapshot.ItemLevel,
                snapshot.CombatPower,
                snapshot.LastSeenAtUtc,
                snapshot.LastCapturedAtUtc,
                Equipment = detailed is not null && detailed.ServerId == snapshot.ServerId && string.Equals(detailed.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase) ? detailed.Equipment.ToArray() : Array.Empty<Aion2SavedCharacter.SavedItem>(),
                Skills = detailed is not null && detailed.ServerId == snapshot.ServerId && string.Equals(detailed.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase) ? detailed.Skills.ToArray() : Array.Empty<Aion2SavedCharacter.SavedSkill>(),
                Daevanion = detailed is not null && detailed.ServerId == snapshot.ServerId && string.Equals(detailed.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase) ? detailed.Daevanion.ToArray() : Array.Empty<Aion2SavedCharacter.SavedBoard>(),
                Counters = snapshot.Counters
            }).ToList();
            // With an empty checklist the saved detailed character is uploaded in its own shape
            // instead.
            if (characters.Count == 0 && detailed is not null)
            {
                characters.Add(detailed);
            }
            // Characters are sent only when the list is non-empty, whereas battles are sent even
            // as an empty array.
            if (characters.Count > 0) await _account.SyncAsync("characters", new { Characters = characters });

            // Takes up to 500 recognized fights in query order, but loads full detail for only the
            // first 100; OfType drops null loads. E.g. 300 fights give 100 analyses, and the other
            // 200 get a null Analysis through GetValueOrDefault.
            var recent = _meter.QueryFightHistory(null).Where(fight => fight.IsRecognizedEncounter).Take(500).ToList();
            var analyses = recent.Take(100).Select(summary => _meter.LoadFightHistory(summary.Id)).OfType<FightDetail>()
                .ToDictionary(detail => detail.Summary.Id, detail => BuildWebFightAnalysis(detail));
            var battles = recent.Select(fight => new
            {
                fight.Id, fight.Game, fight.ServerName, fight.StartedAt, fight.EndedAt, fight.TargetName, fight.Kind,
                fight.TotalDamage, fight.ParticipantCount, fight.SelfName,
                fight.InstanceName, fight.ContentType, Analysis = analyses.GetValueOrDefault(fight.Id)
            }).ToArray();
            await _account.SyncAsync("battles", new { Battles = battles });
            // Preferences are the settings as MeterSettings.Load returns them at this moment.
            await _account.SyncAsync("preferences", MeterSettings.Load());
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
    }
}
