/*
 * Opens a per-player details window from the players grid. A double-click walks up from the
 * clicked element to its DataGridRow, selects that row and reuses the button handler, which passes
 * the selected PlayerRow on. ShowPlayerDetails picks the events by mode. In taken mode, outside
 * PvP-only, it uses the hostile hits the player took; otherwise it uses the aggregator events the
 * player dealt. ShowDetailsOnConfiguredMonitor then centers the window on the monitor named in
 * settings, or shows it owned at default placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDPS.Combat;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private void OnPlayersGridDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        // Climbs until a DataGridRow is found or the tree runs out. A click outside any row
        // reaches null and does nothing.
        while (hit is not null && hit is not DataGridRow)
        {
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as
            // text runs inside cells are not visuals, so their logical parent is used instead.
            hit = hit is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(hit)
                : LogicalTreeHelper.GetParent(hit);
        }

        if (hit is DataGridRow row)
        {
            // The row is selected first because the shared handler reads SelectedItem.
            PlayersGrid.SelectedItem = row.Item;
            OnShowPlayerDetailsClicked(sender, e);
        }
    }

    private void OnShowPlayerDetailsClicked(object? sender, RoutedEventArgs e)
    {
        if (PlayersGrid.SelectedItem is PlayerRow row)
        {
            ShowPlayerDetails(row);
        }
    }

    // In taken mode the details window lists the hostile hits the player took; otherwise
    // it lists the events the player dealt. The owner defaults to this window.
    private void ShowPlayerDetails(PlayerRow row, System.Windows.Window? owner = null)
    {
        if (IsTakenMode && !_pvpOnly)
        {
            // Who hit THIS player: the hostile hits they took.
            List<DamageEvent> taken = HostileHitsTaken(_takenSpan)
                .Where(ev => ev.TargetObjectId == row.ObjectId).ToList();
            var takenDetails = new PlayerDetailsWindow(
                row.Name,
                row.ClassName,
                row.Faction,
                taken,
                objectId => _source?.Entities.NameFor(objectId),
                false,
                _deathsById.GetValueOrDefault(row.ObjectId),
                isTaken: true,
                providerPingMs: _source?.CurrentPingMs);
            ShowDetailsOnConfiguredMonitor(takenDetails, owner ?? this);
            return;
        }

        List<DamageEvent> selected = _aggregator.Events
            .Where(ev => ev.SourceObjectId == row.ObjectId)
            .ToList();
        var details = new PlayerDetailsWindow(
            row.Name,
            row.ClassName,
            row.Faction,
            selected,
            id => _source?.Entities.NameFor(id) ?? ResolveDisplayName(id),
            IsHealMode && !_pvpOnly,
            providerPingMs: _source?.CurrentPingMs);
        ShowDetailsOnConfiguredMonitor(details, owner ?? this);
    }

    private static void ShowDetailsOnConfiguredMonitor(PlayerDetailsWindow details, System.Windows.Window owner)
    {
        // Settings are reloaded on every open, so a changed monitor choice applies to the next
        // window.
        string device = MeterSettings.Load().DetailsMonitorDevice;
        System.Windows.Forms.Screen? screen = string.IsNullOrWhiteSpace(device)
            ? null
            : System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == device);
        // A blank setting, or a device name matching no current screen, falls back to an owned
        // window at default placement.
        if (screen is null)
        {
            details.Owner = owner;
            details.Show();
            return;
        }

        details.WindowStartupLocation = WindowStartupLocation.Manual;
        // The screen's working area is in pixels; the window is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(owner);
        var area = new Rect(screen.WorkingArea.Left / dpi.DpiScaleX, screen.WorkingArea.Top / dpi.DpiScaleY,
            screen.WorkingArea.Width / dpi.DpiScaleX, screen.WorkingArea.Height / dpi.DpiScaleY);
        // Centers the window, keeping at least 20 units from the edge. Example: area width 1920
        // and window width 800 give an offset of 560; a window width of 1910 gives 20.
        details.Left = area.Left + Math.Max(20, (area.Width - details.Width) / 2.0);
        details.Top = area.Top + Math.Max(20, (area.Height - details.Height) / 2.0);
        details.Show();
    }
}
