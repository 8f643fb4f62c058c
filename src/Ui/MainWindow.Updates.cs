/*
 * Checks for, downloads and applies application updates through UpdateService with Velopack's
 * UpdateInfo. RunUpdateCheck stays silent on automatic checks, showing only UpdateNotice, and
 * reports each outcome in a message box when the user asked. A downloaded release is kept in
 * _downloadedUpdate, so later checks offer a restart instead of downloading again. OfferRestart
 * stores the release in _pendingRestartUpdate and shows the restart overlay. Restart now saves
 * state before ApplyAndRestart, and Later drops the pending release.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using AionDPS.Combat;
using AionDPS.Aion2;
using AionDPS.Update;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private async Task RunUpdateCheck(bool announceResult)
    {
        // Automatic checks obey the CheckForUpdates setting. Manual checks always proceed.
        if (!announceResult && !MeterSettings.Load().CheckForUpdates)
        {
            return;
        }

        // When updating is impossible, only a manual check explains why, appending the path
        // diagnostics.
        if (!UpdateService.CanUpdate)
        {
            if (announceResult)
            {
                ThemedMessageBox.Show(
                    this,
                    "Esta cópia foi aberta diretamente da pasta de desenvolvimento e não pode ser atualizada no lugar.\n\n" +
                    "Instale o A2 Overlay pelo instalador oficial para receber atualizações automáticas.\n\n" +
                    UpdateDiagnostics(),
                    "Verificar atualizações",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        Velopack.UpdateInfo? update;
        try
        {
            // Any exception from the check ends the run. It is silent when automatic and reported
            // when manual.
            update = await UpdateService.CheckAsync();
        }
        catch (Exception ex)
        {
            if (announceResult)
            {
                ThemedMessageBox.Show(this,
                    "Não foi possível consultar as atualizações.\n\n" + ex.Message,
                    "Verificar atualizações", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        // A null result means no newer release, so any visible notice is hidden.
        if (update is null)
        {
            UpdateNotice.Visibility = Visibility.Collapsed;
            if (announceResult)
            {
                ThemedMessageBox.Show(this,
                    "Você está usando a versão mais recente (" + AppVersion.Text + ").",
                    "Verificar atualizações", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        string version = update.TargetFullRelease.Version.ToString();
        // Skips downloading when the release already downloaded is the same or newer than the one
        // offered. A manual check then just offers the restart.
        if (_downloadedUpdate is { } downloaded &&
            downloaded.TargetFullRelease.Version.CompareTo(update.TargetFullRelease.Version) >= 0)
        {
            if (announceResult)
            {
                OfferRestart(downloaded, downloaded.TargetFullRelease.Version.ToString());
            }

            return;
        }

        // The notice shows download progress text and is switched to the ready text on success.
        UpdateNotice.Text = "Baixando " + version + "...";
        UpdateNotice.Visibility = Visibility.Visible;
        try
        {
            await UpdateService.DownloadAsync(update);
        }
        catch (Exception ex)
        {
            UpdateNotice.Visibility = Visibility.Collapsed;
            if (announceResult)
            {
                ThemedMessageBox.Show(this,
                    "A atualização não pôde ser baixada.\n\n" + ex.Message,
                    "Verificar atualizações", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        // Recorded only after a successful download, so a failed download is retried on the next
        // check.
        _downloadedUpdate = update;
        UpdateNotice.Text = "Atualização " + version + " pronta — clique para reiniciar";

        // An automatic check leaves only the clickable notice; the restart overlay appears on
        // manual checks.
        if (announceResult)
        {
            OfferRestart(update, version);
        }
    }

    private static string UpdateDiagnostics()
    {
        // The trailing separator is trimmed so GetDirectoryName returns the folder above the
        // application folder, not the application folder itself.
        var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(appDir);
        var updateExe = parent is null ? "" : Path.Combine(parent, "Update.exe");
        return $"Executando em: {appDir}\nUpdate.exe esperado em: {updateExe}\n" +
               (File.Exists(updateExe) ? "Update.exe: encontrado." : "Update.exe: ausente.");
    }

    private void OnCheckForUpdatesClicked(object? sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        // The update check is started without awaiting, so the UI handler returns immediately.
        _ = RunUpdateCheck(true);
    }

    private void OnUpdateNoticeClicked(object? sender, MouseButtonEventArgs e)
    {
        if (_downloadedUpdate is { } update)
        {
            OfferRestart(update, update.TargetFullRelease.Version.ToString());
        }
    }

    private void OfferRestart(Velopack.UpdateInfo update, string version)
    {
        _pendingRestartUpdate = update;
        // The localized message receives the new version as {0} and the running version as {1}.
        UpdateRestartText.Text = string.Format(
            LocalizationManager.Instance["Main.UpdateReady.Message"],
            version,
            AppVersion.Text);
        UpdateRestartOverlay.Visibility = Visibility.Visible;
    }

    private void OnUpdateRestartNowClicked(object? sender, RoutedEventArgs e)
    {
        UpdateRestartOverlay.Visibility = Visibility.Collapsed;
        if (_pendingRestartUpdate is not { } update)
        {
            return;
        }

        // The pending release is cleared before applying, so a repeated click finds nothing and
        // returns.
        _pendingRestartUpdate = null;
        // ApplyAndRestart is the final step, so window state and the snapshot are saved before it.
        SaveWindowStateToSettings();
        SaveRestartSnapshot();
        UpdateService.ApplyAndRestart(update);
    }

    private void OnUpdateRestartLaterClicked(object? sender, RoutedEventArgs e)
    {
        UpdateRestartOverlay.Visibility = Visibility.Collapsed;
        _pendingRestartUpdate = null;
    }
}
