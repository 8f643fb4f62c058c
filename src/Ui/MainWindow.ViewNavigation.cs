/*
 * Switches between the damage grid and a separate character window. The damage view shows the
 * grid, highlights its nav button and refreshes upload availability. The character view opens one
 * CharacterWindow over the Aion2 entity directory and reuses it while it is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDPS.Aion2;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private void OnShowDamageView(object? sender, RoutedEventArgs e)
    {
        PlayersGrid.Visibility = Visibility.Visible;
        SetActiveNavButton(DamageNavButton, CharacterNavButton);
        RefreshUploadAvailability();
    }

    private void OnShowCharacterView(object? sender, RoutedEventArgs e)
    {
        // Without a capture source whose entities are an Aion2EntityDirectory, the click does
        // nothing.
        if (_source?.Entities is not Aion2EntityDirectory directory)
        {
            return;
        }

        // _characterWindow is nulled by its Closed handler, so presence means it is open.
        // Reopening brings the existing window forward instead of spawning a second copy.
        if (_characterWindow is { IsLoaded: true })
        {
            _characterWindow.Activate();
            return;
        }

        _characterWindow = new CharacterWindow(directory)
        {
            Owner = this
        };
        _characterWindow.Closed += (_, _) => _characterWindow = null;
        // The window is placed beside the main window before Show, so it first appears in its
        // final position.
        _characterWindow.PlaceBeside(this);
        _characterWindow.Show();
    }

    private void SetActiveNavButton(Button active, Button inactive)
    {
        // The active button takes the accent and window brushes, and the other takes the control
        // and text brushes. FindResource throws if a key is missing.
        active.Background = (Brush)FindResource("Brush.Accent");
        active.Foreground = (Brush)FindResource("Brush.Window");
        inactive.Background = (Brush)FindResource("Brush.Control");
        inactive.Foreground = (Brush)FindResource("Brush.Text");
    }
}
