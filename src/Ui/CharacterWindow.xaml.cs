using System.Globalization;
using System.Windows;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Ui;

/// <summary>
/// The local character as the game last told it: gear, learned skills and Daevanion boards. The
/// view is read again when the window is activated and on the refresh button.
/// </summary>
public partial class CharacterWindow : Window
{
    private readonly Aion2EntityDirectory _directory;

    public CharacterWindow(Aion2EntityDirectory directory)
    {
        _directory = directory;
        InitializeComponent();
        Refresh();
        Activated += (_, _) => Refresh();
    }

    /// <summary>
    /// Puts the window against the owner's right edge, or its left edge when the right side has no
    /// room in the work area, top-aligned with the owner.
    /// </summary>
    public void PlaceBeside(Window owner)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        var left = owner.Left + owner.ActualWidth;
        if (left + Width > area.Right)
            left = owner.Left - Width;
        Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(owner.Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        var local = _directory.LocalCharacter;
        EmptyText.Visibility = local is null ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = local is null ? Visibility.Collapsed : Visibility.Visible;
        if (local is null) return;

        var className = _directory.ClassOf(local.CombatId) ?? Aion2SkillNames.ClassFromCode(local.ClassCode) ?? "Desconhecida";
        var guild = _directory.GuildOf(local.CombatId);
        NameText.Text = local.Name;
        ClassText.Text = $"{className} · Nível {local.Level}" + (string.IsNullOrWhiteSpace(guild) ? "" : " · " + guild);
        SourceText.Text = (local.Restored ? "Dados salvos em " : "Atualizado pelo jogo em ")
            + local.ReceivedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR"))
            + (local.ServerId > 0 ? " · " + Aion2Servers.NameOf(local.ServerId) : "");

        var gear = _directory.LocalEquipment
            .OrderBy(item => item.SlotIndex)
            .Select(item => (Item: item, Info: Aion2ItemCatalog.Find(item.ItemId)))
            .ToList();
        // Items missing from the catalog are listed but count in neither the bar scale nor the average.
        var levels = gear.Where(entry => entry.Info is not null).Select(entry => entry.Info!.ItemLevel).ToList();
        var topLevel = levels.Count > 0 ? levels.Max() : 0;
        GearList.ItemsSource = gear.Select(entry => CharacterGear.Row(entry.Item, entry.Info, topLevel)).ToList();

        SkillList.ItemsSource = DashboardWindow.CharacterSkillRows(_directory);
        BoardList.ItemsSource = DashboardWindow.CharacterBoardRows(_directory);

        var nodes = _directory.LocalDaevanion.Sum(board => Aion2DaevanionCatalog.Summarize(board.BoardId, board.NodeIds).ActiveNodes);
        SummaryText.Text = $"Nível de item médio {(levels.Count > 0 ? levels.Average() : 0):0.0} · "
            + $"{gear.Count} itens · {nodes} nós de Daevanion";
    }
}
