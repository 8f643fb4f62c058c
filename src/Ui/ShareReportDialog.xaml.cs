using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AionDPS.History;

namespace AionDPS.Ui;

/// <summary>
/// Shares one stored fight through the meter with the visibility the user picks, then shows the
/// link and copies it. <see cref="ShouldRefreshHistory"/> tells the caller whether a share went
/// through, so its history list can be reloaded.
/// </summary>
public partial class ShareReportDialog : Window
{
    private readonly MainWindow _meter;
    private readonly FightDetail _fight;

    public bool ShouldRefreshHistory { get; private set; }

    /// <summary>The fight's date is written in the culture of <paramref name="language"/> ("pt" is Brazilian Portuguese).</summary>
    public ShareReportDialog(MainWindow meter, FightDetail fight, string language)
    {
        InitializeComponent();
        _meter = meter;
        _fight = fight;
        var culture = CultureInfo.GetCultureInfo(language == "pt" ? "pt-BR" : language);
        FightTitleText.Text = fight.Summary.DisplayTargetName;
        FightMetaText.Text = string.Format(culture, "{0} · {1:g} · {2} · {3} participantes",
            fight.Summary.EncounterDisplay, fight.Summary.StartedAt, fight.Summary.DurationDisplay, fight.Summary.ParticipantCount);
    }

    private async void OnShareClicked(object sender, RoutedEventArgs e)
    {
        ShareButton.IsEnabled = false;
        VisibilityBox.IsEnabled = false;
        StatusText.Text = "Enviando...";
        var visibility = (VisibilityBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "private";
        var result = await _meter.ShareFightHistoryAsync(_fight, visibility);
        // A success without a link counts as a failure, so nothing empty is shown or copied.
        if (result.Success && !string.IsNullOrEmpty(result.ShareUrl))
        {
            ShouldRefreshHistory = true;
            LinkBox.Text = result.ShareUrl;
            LinkPanel.Visibility = Visibility.Visible;
            Clipboard.SetText(result.ShareUrl);
            StatusText.Text = "Link copiado para a área de transferência.";
            return;
        }
        // After a failure the user can pick again and retry.
        StatusText.Text = result.Error ?? "Não foi possível compartilhar o combate.";
        ShareButton.IsEnabled = true;
        VisibilityBox.IsEnabled = true;
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LinkBox.Text);
        StatusText.Text = "Link copiado para a área de transferência.";
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the state is checked first.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
