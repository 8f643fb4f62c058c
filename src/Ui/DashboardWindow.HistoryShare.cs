/*
 * Shares the selected history fight. It first checks that a fight is chosen and a session exists,
 * then uploads the fight with the chosen visibility and copies the returned link to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    private async void OnShareHistoryFight(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryFight == null)
        {
            return;
        }

        if (_account.Session == null)
        {
            ShowAuthentication(false);
            return;
        }

        // The button stays disabled and relabelled during the upload, so more clicks cannot start
        // a second share; its label returns after the await.
        var button = (Button)sender;
        button.IsEnabled = false;
        var originalContent = button.Content?.ToString() ?? "Compartilhar";
        button.Content = "Enviando...";
        // Falls back to "private" when nothing is selected or the Tag is not a string.
        var visibility = (HistoryShareVisibility.SelectedItem as ComboBoxItem)?.Tag as string ?? "private";
        var result = await _meter.ShareFightHistoryAsync(_selectedHistoryFight, visibility);
        button.IsEnabled = true;
        button.Content = originalContent;

        // A success without a link is treated as a failure and shows the warning below.
        if (result.Success && !string.IsNullOrEmpty(result.ShareUrl))
        {
            Clipboard.SetText(result.ShareUrl);
            ThemedMessageBox.Show(
                this,
                "Link copiado para a área de transferência. Os nomes dos outros jogadores foram ocultados.",
                "Combate compartilhado",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        ThemedMessageBox.Show(
            this,
            result.Error ?? "Não foi possível compartilhar o combate.",
            "Compartilhar combate",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
