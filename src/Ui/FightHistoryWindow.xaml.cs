using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AionDPS.History;

namespace AionDPS.Ui;

/// <summary>
/// The stored fights, newest first, with a search over target, character and instance names. A
/// fight is opened in the meter through <see cref="LoadRequested"/> or deleted from the store.
/// </summary>
public partial class FightHistoryWindow : Window
{
    private readonly FightStore _store;

    public event Action<FightDetail>? LoadRequested;

    public FightHistoryWindow(FightStore store)
    {
        _store = store;
        InitializeComponent();
        Refresh();
    }

    /// <summary>Reloads the list from the store with the current search text.</summary>
    public void Refresh()
    {
        // The store already orders by start time, newest first.
        var fights = _store.Query(SearchBox.Text);
        FightList.ItemsSource = fights;
        CountText.Text = fights.Count == 1 ? "1 combate" : $"{fights.Count} combates";
        EmptyText.Visibility = fights.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FightSummary? Selected => FightList.SelectedItem as FightSummary;

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent still builds the window.
        if (IsLoaded) Refresh();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    private void OnFightSelected(object sender, SelectionChangedEventArgs e)
    {
        OpenButton.IsEnabled = DeleteButton.IsEnabled = Selected is not null;
    }

    private void OnFightDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is not null) OnOpenClicked(sender, e);
    }

    private void OnOpenClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } summary) return;
        // A fight deleted elsewhere (the dashboard shares the store) loads as null; the list is
        // then brought up to date instead.
        if (_store.Load(summary.Id) is not { } detail)
        {
            Refresh();
            return;
        }
        LoadRequested?.Invoke(detail);
    }

    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } summary) return;
        var confirm = ThemedMessageBox.Show(
            this,
            $"Excluir o combate contra {summary.DisplayTargetName} de {summary.StartedAt:dd/MM/yyyy HH:mm}?",
            "Excluir combate",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        _store.Delete(summary.Id);
        Refresh();
    }
}
