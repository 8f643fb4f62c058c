using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using AionDPS;
using AionDPS.Account;
using Velopack;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Loads the settings form with the current values.
    /// </summary>
    private void LoadSettingsForm()
    {
        var s = MeterSettings.Load();
        SettingsCharacterName.Text = s.Aion2CharacterName ?? "";
        SettingsHistory.IsChecked = s.RecordFightHistory;
        SettingsDiscordPresence.IsChecked = s.DiscordRichPresence;
        SelectSetting(SettingsPlayerLimit, s.MaxPlayersDisplayed.ToString());
        SettingsShowPing.IsChecked = s.ShowPing;
        SettingsShowTotalDps.IsChecked = s.ShowTotalDps;
        SettingsShowBossHp.IsChecked = s.ShowBossHp;
        SettingsAutoReset.IsChecked = s.AutoResetEnabled;
        SettingsAutoResetSeconds.Text = s.AutoResetSeconds.ToString();
        SettingsOverlayHotkey.Text = s.HotkeyHideUi;
        SettingsOverlayLockHotkey.Text = s.HotkeyOverlayLock;

        SettingsAdapter.Items.Clear();
        SettingsAdapter.Items.Add(new ComboBoxItem { Content = "Automático (VPN e ExitLag)", Tag = "" });
        SettingsAdapter.Items.Add(new ComboBoxItem { Content = "Todos os adaptadores", Tag = "all" });
        foreach (var adapter in Aion2.Capture.CaptureAdapters.List())
        {
            var marker = adapter.IsRecommended ? " ★" : "";
            SettingsAdapter.Items.Add(new ComboBoxItem
            {
                Content = adapter.Name + " — " + adapter.Ipv4 + marker,
                Tag = adapter.Id
            });
        }
        // The saved adapter id is matched against item tags with ordinal comparison; a null id
        // matches the "Automático" entry, whose tag is empty. An unknown id falls back to the
        // first item.
        SettingsAdapter.SelectedItem = SettingsAdapter.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string ?? "", s.CaptureAdapterId ?? "", StringComparison.Ordinal))
            ?? SettingsAdapter.Items[0];

        var npcapInstalled = Aion2.Capture.NpcapAvailability.Detect().IsInstalled;
        SettingsNpcapTitle.Text = npcapInstalled ? "Npcap instalado e disponível" : "Npcap não instalado";
        SettingsNpcapDot.Fill = new SolidColorBrush(npcapInstalled
            ? Color.FromRgb(0x61, 0xA6, 0x6F)
            : Color.FromRgb(0xD6, 0x5F, 0x50));

        // The update card is only reset to the idle state when nothing is ready or downloading;
        // otherwise the ready or in-progress status already shown is kept.
        if (!Update.UpdateService.IsConfigured)
        {
            SetUpdateStatus("Canal aguardando publicação", "O canal é ativado automaticamente quando o instalador oficial é publicado.", "Disponível no instalador", "warning");
            SettingsUpdateButton.IsEnabled = false;
        }
        else if (!Update.UpdateService.CanUpdate)
        {
            SetUpdateStatus("Atualizador disponível no instalador", "Esta cópia foi aberta diretamente da pasta de desenvolvimento. A versão instalada recebe atualizações automáticas.", "Indisponível nesta cópia", "warning");
            SettingsUpdateButton.IsEnabled = false;
        }
        else if (_readyUpdate is null && !_updateBusy)
        {
            SetUpdateStatus("Atualizações automáticas ativas", "O launcher verifica o canal do A2 Overlay ao iniciar.", "Verificar agora", "success");
            SettingsUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Saves settings when the save settings button is clicked.
    /// </summary>
    private void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
    {
        var s = MeterSettings.Load();
        s.Aion2CharacterName = string.IsNullOrWhiteSpace(SettingsCharacterName.Text) ? null : SettingsCharacterName.Text.Trim();
        s.CaptureAdapterId = (SettingsAdapter.SelectedItem as ComboBoxItem)?.Tag as string;
        // An empty tag (the automatic entry) is stored as null, so automatic selection is always
        // kept as null and never as an empty string.
        if (string.IsNullOrEmpty(s.CaptureAdapterId)) s.CaptureAdapterId = null;
        s.RecordFightHistory = SettingsHistory.IsChecked == true;
        s.DiscordRichPresence = SettingsDiscordPresence.IsChecked == true;
        // Falls back to 6 when the selected item has no numeric tag.
        s.MaxPlayersDisplayed = int.TryParse((SettingsPlayerLimit.SelectedItem as ComboBoxItem)?.Tag as string, out var maxPlayers) ? maxPlayers : 6;
        s.ShowPing = SettingsShowPing.IsChecked == true;
        s.ShowTotalDps = SettingsShowTotalDps.IsChecked == true;
        // Boss HP, the auto-reset delay, the overlay style, the regions and the language below are
        // fixed on every save and not read from the form, so whatever was stored before is
        // overwritten.
        s.ShowBossHp = true;
        s.AutoResetEnabled = SettingsAutoReset.IsChecked == true;
        s.AutoResetSeconds = 10;
        s.OverlayStyle = "Compact";
        s.HotkeyHideUi = SettingsOverlayHotkey.Text.Trim();
        s.HotkeyOverlayLock = SettingsOverlayLockHotkey.Text.Trim();
        s.ScheduleServerRegion = "na-east";
        s.ScheduleDisplayRegion = "brazil";
        s.Language = "pt";
        s.Save();
        var hotkeyApplied = ApplyLauncherHotkey(s);
        // Always-on-top is read from the saved settings and not from this form, so saving
        // re-applies the stored value.
        Topmost = s.AlwaysOnTopOnStartup;
        _meter.ReloadConfiguration();
        // Saving still succeeds when the hotkey conflicts; only the status text reports the clash.
        SettingsSaveStatus.Text = hotkeyApplied ? "Configurações salvas" : "Esse atalho já está sendo usado por outro programa.";
        LiveStatusText.Text = _meter.LastCaptureStatus;
    }

    /// <summary>
    /// Selects a setting in a combo box based on its value.
    /// </summary>
    internal static void SelectSetting(ComboBox box, string value)
    {
        // Matches the tag text case-insensitively; when no item matches, the first item is
        // selected, so the box is never left without a selection.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            ?? box.Items[0];
    }

    private void OnOverlayHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        CaptureHotkey(SettingsOverlayHotkey, e);
    }

    private void OnOverlayLockHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        CaptureHotkey(SettingsOverlayLockHotkey, e);
    }

    /// <summary>
    /// Marks the key as handled so the text box never receives the typed character. With Alt held,
    /// WPF reports Key.System, and the real key is in SystemKey.
    /// </summary>
    private void CaptureHotkey(TextBox target, KeyEventArgs e)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Backspace, Escape and Delete clear the binding and are never recorded as hotkeys.
        if (key is Key.Back or Key.Escape or Key.Delete)
        {
            target.Text = "";
            return;
        }
        // A modifier pressed alone is ignored, so the capture waits for the key that goes with it.
        if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }
        var modifiers = Keyboard.Modifiers;
        var binding = new HotkeyBinding(modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Alt), modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Windows), key);
        // A binding with no modifier is refused, so a plain key is never stored as a global
        // hotkey; the text box keeps its previous value.
        if (!binding.Ctrl && !binding.Alt && !binding.Shift && !binding.Win)
        {
            SettingsSaveStatus.Text = "Use Ctrl, Alt, Shift ou Windows junto da tecla.";
            return;
        }
        target.Text = binding.ToString();
        SettingsSaveStatus.Text = "";
    }

    private void OnClearOverlayHotkeyClicked(object sender, RoutedEventArgs e)
    {
        SettingsOverlayHotkey.Text = "";
    }

    private void OnClearOverlayLockHotkeyClicked(object sender, RoutedEventArgs e)
    {
        SettingsOverlayLockHotkey.Text = "";
    }

    /// <summary>
    /// Registers only the hide-UI hotkey with the launcher; the overlay-lock hotkey is saved but
    /// not applied here. Returns true when there is no launcher hotkey manager, or when no
    /// conflicts come back.
    /// </summary>
    private bool ApplyLauncherHotkey(MeterSettings settings)
    {
        if (_launcherHotkeys is null) return true;
        var conflicts = _launcherHotkeys.Apply(new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.ToggleHideUi] = HotkeyBinding.Parse(settings.HotkeyHideUi)
        });
        if (conflicts.Count > 0) SettingsSaveStatus.Text = "Esse atalho já está sendo usado por outro programa.";
        return conflicts.Count == 0;
    }

    /// <summary>
    /// Opens the Npcap site, or the setup panel when Npcap is not installed.
    /// </summary>
    private void OnOpenNpcapSiteClicked(object sender, RoutedEventArgs e)
    {
        // When Npcap is already present, the button opens the download page in the default
        // browser; otherwise it opens the guided setup panel.
        if (Aion2.Capture.NpcapAvailability.Detect().IsInstalled)
        {
            Process.Start(new ProcessStartInfo(Aion2.Capture.NpcapAvailability.DownloadUrl) { UseShellExecute = true });
            return;
        }
        ShowNpcapSetup();
    }

    /// <summary>
    /// Opens a save dialog to create a diagnostic bundle.
    /// </summary>
    private void OnSaveDiagnosticBundleClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Salvar pacote de suporte",
            FileName = $"A2-Overlay-diagnostico-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "Arquivo ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        // Cancelling the dialog does nothing. Only IO and access errors are caught and shown;
        // other exceptions pass through.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            Diagnostics.DiagnosticBundle.Create(dialog.FileName);
            ThemedMessageBox.Show(this, "Pacote salvo em:\n" + dialog.FileName + "\n\nNenhum arquivo foi enviado.", "Diagnóstico", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ThemedMessageBox.Show(this, exception.Message, "Não foi possível salvar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sends the debug log and recent packet logs to the support team.
    /// </summary>
    private async void OnSendDiagnosticBundleClicked(object sender, RoutedEventArgs e)
    {
        // Sending needs a signed-in session; without one the sign-in screen is shown instead.
        if (_account.Session is null)
        {
            ShowAuthentication(false);
            return;
        }
        // The user must say yes to this consent prompt before anything is uploaded; any other
        // answer cancels the send.
        const string consent = "Enviar o debug.log e até os três registros de pacote mais recentes? Eles podem conter nomes de personagens e tráfego do servidor de jogo.";
        if (ThemedMessageBox.Show(this, consent, "Enviar diagnóstico", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var button = (Button)sender;
        button.IsEnabled = false;
        // SendAsync returns null on success and an error message otherwise. The button stays
        // disabled during the upload so it cannot be pressed twice.
        var error = await Diagnostics.DiagnosticUploadClient.SendAsync();
        button.IsEnabled = true;
        ThemedMessageBox.Show(this, error ?? "Registros enviados para o suporte do A2 Overlay.", error is null ? "Diagnóstico enviado" : "Falha no envio", MessageBoxButton.OK, error is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void ShowNpcapSetup()
    {
        NpcapSetupOverlay.Visibility = Visibility.Visible;
        NpcapSetupProgress.Visibility = Visibility.Collapsed;
        NpcapSetupStatus.Text = "Npcap não encontrado neste computador.";
        NpcapSetupDetail.Text = "O botão baixa a versão atual diretamente de npcap.com e abre o instalador oficial.";
        NpcapSetupDot.Fill = new SolidColorBrush(Color.FromRgb(0xD6, 0x5F, 0x50));
        NpcapInstallButton.IsEnabled = true;
        NpcapVerifyButton.IsEnabled = true;
    }

    public void ShowNpcapSetupForPreview() => ShowNpcapSetup();

    private async void OnInstallNpcapClicked(object sender, RoutedEventArgs e)
    {
        NpcapInstallButton.IsEnabled = false;
        NpcapVerifyButton.IsEnabled = false;
        NpcapSetupProgress.Visibility = Visibility.Visible;
        NpcapSetupProgress.Value = 0;
        try
        {
            NpcapSetupStatus.Text = "Localizando a versão oficial mais recente...";
            var package = await Setup.NpcapInstaller.ResolveLatestAsync();
            NpcapSetupStatus.Text = $"Baixando Npcap {package.Version}...";
            var progress = new Progress<int>(value =>
            {
                NpcapSetupProgress.Value = value;
                NpcapSetupDetail.Text = $"Download oficial · {value}%";
            });
            var file = await Setup.NpcapInstaller.DownloadAsync(package, progress);
            NpcapSetupStatus.Text = "Conclua a instalação na janela do Npcap";
            NpcapSetupDetail.Text = "Ao terminar, o A2 Overlay verificará o componente e reiniciará automaticamente.";
            var installed = await Setup.NpcapInstaller.RunAndWaitForInstallationAsync(file);
            if (!installed)
            {
                NpcapSetupStatus.Text = "A instalação ainda não foi detectada";
                NpcapSetupDetail.Text = "Conclua o instalador e use “Verificar novamente”.";
                return;
            }
            NpcapSetupDot.Fill = new SolidColorBrush(Color.FromRgb(0x61, 0xA6, 0x6F));
            NpcapSetupStatus.Text = "Npcap instalado. Reiniciando o A2 Overlay...";
            NpcapSetupProgress.Value = 100;
            // A short pause so the "restarting" message and the full bar can be seen before the
            // process exits.
            await Task.Delay(700);
            RestartApplication();
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            NpcapSetupStatus.Text = "Instalação cancelada";
            NpcapSetupDetail.Text = "O Npcap é necessário para capturar o combate. Você pode tentar novamente quando quiser.";
        }
        catch (Exception exception)
        {
            NpcapSetupStatus.Text = "Não foi possível instalar o Npcap";
            NpcapSetupDetail.Text = exception.Message;
        }
        finally
        {
            // Buttons are re-enabled only while the setup overlay is still visible; if the user
            // chose to continue without Npcap, the hidden panel is left as it is.
            if (NpcapSetupOverlay.Visibility == Visibility.Visible)
            {
                NpcapInstallButton.IsEnabled = true;
                NpcapVerifyButton.IsEnabled = true;
            }
        }
    }

    private void OnVerifyNpcapClicked(object sender, RoutedEventArgs e)
    {
        if (!Aion2.Capture.NpcapAvailability.Detect().IsInstalled)
        {
            NpcapSetupStatus.Text = "Npcap ainda não foi encontrado";
            NpcapSetupDetail.Text = "Finalize o instalador ou use o botão para baixar a versão oficial.";
            return;
        }
        NpcapSetupDot.Fill = new SolidColorBrush(Color.FromRgb(0x61, 0xA6, 0x6F));
        NpcapSetupStatus.Text = "Npcap instalado. Reiniciando o A2 Overlay...";
        RestartApplication();
    }

    private void OnContinueWithoutNpcapClicked(object sender, RoutedEventArgs e) => NpcapSetupOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Starts a new copy of the current executable and then shuts this one down, so capture starts
    /// again with the newly installed driver. Throws if the process path cannot be found.
    /// </summary>
    private static void RestartApplication()
    {
        Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("O executável atual não foi localizado.")) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    private async void OnCheckUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // Once an update is downloaded, the same button installs it and restarts instead of
        // checking again.
        if (_readyUpdate is not null)
        {
            Update.UpdateService.ApplyAndRestart(_readyUpdate);
            return;
        }
        await CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// Applies and restarts the ready update when the apply update button is clicked.
    /// </summary>
    private void OnApplyUpdateClicked(object sender, RoutedEventArgs e)
    {
        if (_readyUpdate is not null) Update.UpdateService.ApplyAndRestart(_readyUpdate);
    }

    public void ShowUpdateReadyForPreview()
    {
        UpdateReadyVersionText.Text = "A versão 0.5.45 do A2 Overlay foi baixada e está pronta para instalação.";
        UpdateReadyOverlay.Visibility = Visibility.Visible;
        WebUpdateReadyText.Text = "O A2 Overlay 0.5.45 foi baixado e está pronto.";
        WebUpdateReadyBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Checks for updates and prepares the download when one is available.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool announceCurrent)
    {
        // Returns without touching the UI when a check or download is already running, or when
        // updates are unavailable in this copy, so two downloads never overlap and the status set
        // by LoadSettingsForm stays.
        if (_updateBusy || !Update.UpdateService.IsConfigured || !Update.UpdateService.CanUpdate) return;

        // A download may complete while the settings page is closed. Keep that ready release instead of redownloading it.
        _readyUpdate ??= Update.UpdateService.PendingUpdate;
        if (_readyUpdate is not null)
        {
            PresentReadyUpdate(_readyUpdate);
        }

        _updateBusy = true;
        SettingsUpdateButton.IsEnabled = false;
        SetUpdateStatus("Procurando atualizações...", "Consultando as releases do A2 Overlay.", "Verificando...", "warning");
        try
        {
            var update = await Update.UpdateService.CheckAsync();
            if (update is null)
            {
                if (_readyUpdate is not null)
                {
                    PresentReadyUpdate(_readyUpdate);
                    return;
                }
                SetUpdateStatus("A2 Overlay está atualizado", "Versão instalada: " + Update.AppVersion.Text + ".", "Verificar agora", "success");
                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            // A release that is already downloaded and at least as new as the one the server
            // offers wins, so the same or an older version is never downloaded again.
            if (_readyUpdate?.Version.CompareTo(update.TargetFullRelease.Version) >= 0)
            {
                PresentReadyUpdate(_readyUpdate);
                return;
            }
            SettingsUpdateProgress.Visibility = Visibility.Visible;
            SetUpdateStatus($"Baixando a versão {version}", "A atualização será preparada sem interromper o programa.", "Baixando...", "warning");
            // The download is cancelled after ten minutes; the cancellation lands in the catch
            // below like any other failure.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // The progress callback may arrive off the UI thread, so the progress bar is updated
            // through the dispatcher.
            await Update.UpdateService.DownloadAsync(update, percent => Dispatcher.Invoke(() => SettingsUpdateProgress.Value = percent), timeout.Token);
            _readyUpdate = update.TargetFullRelease;
            PresentReadyUpdate(_readyUpdate);
        }
        catch (Exception ex)
        {
            // A failed check or download does not hide an update that is already downloaded; the
            // ready release is shown again instead of the error.
            if (_readyUpdate is not null)
            {
                PresentReadyUpdate(_readyUpdate);
                return;
            }
            // A manual check (announceCurrent true) shows the exception text; any other check
            // shows the retry message instead.
            SetUpdateStatus("Não foi possível verificar atualizações", announceCurrent ? ex.Message : "A verificação será repetida em 5 minutos.", "Tentar novamente", "error");
        }
        finally
        {
            // Runs on every path, including the early returns inside try, so the busy flag is
            // always cleared and the button re-enabled.
            _updateBusy = false;
            SettingsUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Records the release as ready and switches the settings card, the modal overlay and the web
    /// banner to the "ready to install" state, then pushes the new state to the launcher.
    /// </summary>
    private void PresentReadyUpdate(VelopackAsset update)
    {
        _readyUpdate = update;
        var version = update.Version.ToString();
        // Resetting this to MinValue makes the next launcher state refresh due at once, so the
        // launcher learns about the ready update without waiting.
        _nextLauncherUpdateStateRefresh = DateTimeOffset.MinValue;
        SettingsUpdateProgress.Value = 100;
        SettingsUpdateProgress.Visibility = Visibility.Collapsed;
        SetUpdateStatus("Versão " + version + " pronta", "Clique para reiniciar e instalar.", "Atualizar agora", "success");
        UpdateReadyVersionText.Text = $"A versão {version} do A2 Overlay foi baixada e está pronta para instalação.";
        UpdateReadyOverlay.Visibility = Visibility.Visible;
        WebUpdateReadyText.Text = $"O A2 Overlay {version} foi baixado e está pronto.";
        WebUpdateReadyBanner.Visibility = Visibility.Visible;
        SendLauncherSystemState();
    }

    /// <summary>
    /// Sets the update status with a specific title, description, button text, and state.
    /// </summary>
    private void SetUpdateStatus(string title, string description, string button, string state)
    {
        SettingsUpdateTitle.Text = title;
        SettingsUpdateDescription.Text = description;
        SettingsUpdateButton.Content = button;
        // Any state other than "success" or "error", such as "warning", gets the amber colour.
        SettingsUpdateDot.Fill = new SolidColorBrush(state switch
        {
            "success" => Color.FromRgb(0x61, 0xA6, 0x6F),
            "error" => Color.FromRgb(0xD6, 0x5F, 0x50),
            _ => Color.FromRgb(0xD4, 0x9A, 0x4A)
        });
    }
}
