/*
 * Handles capture pause, the settings window, always-on-top and the meter's display mode.
 * SetPaused and SetMode store the new state in _paused or _mode, then push it to the icons, menu
 * checks, column header and overlays. SetMode also refreshes the rows. Going forward, modes cycle
 * Damage → Heal → Taken → Damage, and the overlay's previous button walks that cycle in reverse. A
 * single settings window is kept in _settingsWindow and cleared when it closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Combat;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private void OnPauseClicked(object? sender, RoutedEventArgs e)
    {
        SetPaused(!_paused);
    }

    private void SetPaused(bool paused)
    {
        _paused = paused;
        PauseIcon.Visibility = _paused ? Visibility.Collapsed : Visibility.Visible;
        PlayIcon.Visibility = _paused ? Visibility.Visible : Visibility.Collapsed;
        // The overlay glyph swaps together with the Pause and Play icons, according to the paused
        // state.
        OverlayPauseGlyph.Text = _paused ? "\uE768" : "\uE769";
        PauseButton.ToolTip = _paused
            ? "Continuar captura"
            : "Pausar captura";
        // The null-conditional call skips the content tracker when its overlay does not exist.
        _contentTrackerOverlay?.UpdateReadingStatus(_contentCaptureState, _paused);
        UpdatePetTrackerOverlay();
        UpdatePetProgressOverlay();
    }

    private void OnSettingsClicked(object? sender, RoutedEventArgs e)
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        // The same instance is passed to the window and saved by the Saved handler. Saving
        // therefore persists whatever that instance holds at save time.
        MeterSettings settings = MeterSettings.Load();
        _settingsWindow = new SettingsWindow(settings)
        {
            Owner = this
        };

        _settingsWindow.Saved += () =>
        {
            settings.Save();
            ThemeManager.Apply(System.Windows.Application.Current, settings.Theme, settings.FontSize);
            ApplyHotkeys(settings);

            // History mode is left before capture restarts. The rows refresh last, after the
            // history, character settings and class filter have taken the new settings.
            ExitHistoryMode();
            StartCapture(settings);
            InitializeFightHistory(settings);
            RefreshCharacterSettings(settings);
            ApplyClassFilterAvailability();
            RefreshRows();
        };

        _settingsWindow.Closed += (_, _) =>
        {
            // Clearing the field lets the next click create a fresh window. While it is set,
            // clicks only activate the open one.
            _settingsWindow = null;
        };

        _settingsWindow.Show();
    }

    private void OnAlwaysOnTopClicked(object? sender, RoutedEventArgs e)
    {
        // IsChecked already holds the toggled value. It is also written to settings, so the next
        // startup opens with the same choice.
        Topmost = AlwaysOnTopMenuItem.IsChecked;

        // Loads the current settings fresh and changes only this one flag before saving.
        MeterSettings settings = MeterSettings.Load();
        settings.AlwaysOnTopOnStartup = Topmost;
        settings.Save();
    }

    private void OnModeClicked(object? sender, RoutedEventArgs e)
    {
        // The mode is chosen by the sender's identity. Any sender other than the heal or taken
        // items selects Damage.
        SetMode(sender == HealModeItem ? MeterMode.Heal
            : sender == TakenModeItem ? MeterMode.Taken
            : MeterMode.Damage);
    }

    private void SetMode(MeterMode mode)
    {
        _mode = mode;
        DamageModeItem.IsChecked = mode == MeterMode.Damage;
        HealModeItem.IsChecked = mode == MeterMode.Heal;
        TakenModeItem.IsChecked = mode == MeterMode.Taken;
        UpdateDpsColumnHeader();
        RefreshRows();
    }

    private void NextMode()
    {
        SetMode(_mode == MeterMode.Damage
            ? MeterMode.Heal
            : _mode == MeterMode.Heal ? MeterMode.Taken : MeterMode.Damage);
    }

    private void OnOverlayModeClicked(object? sender, MouseButtonEventArgs e)
    {
        OverlayModePopup.IsOpen = !OverlayModePopup.IsOpen;
        // Marking the event handled keeps the click from reaching parent elements.
        e.Handled = true;
    }

    // Advance / rewind the mode from the overlay buttons; collapse any
    // open skill breakdown when the mode changes so the player sees
    // the new mode's row.
    private void OnOverlayPreviousModeClicked(object? sender, MouseButtonEventArgs e)
    {
        // The reverse cycle: Damage → Taken, Heal → Damage, Taken → Heal.
        SetMode(_mode == MeterMode.Damage
            ? MeterMode.Taken
            : _mode == MeterMode.Heal ? MeterMode.Damage : MeterMode.Heal);
        CloseOverlaySkillBreakdown();
        e.Handled = true;
    }

    private void OnOverlayNextModeClicked(object? sender, MouseButtonEventArgs e)
    {
        NextMode();
        CloseOverlaySkillBreakdown();
        e.Handled = true;
    }

    private void OnOverlayModeChoiceClicked(object? sender, MouseButtonEventArgs e)
    {
        // The element's Tag string is parsed case-insensitively into MeterMode. A missing or
        // unknown tag leaves the mode unchanged, but the popup still closes.
        string? choice = (sender as FrameworkElement)?.Tag as string;
        if (choice is not null && Enum.TryParse(choice, true, out MeterMode mode))
        {
            SetMode(mode);
            CloseOverlaySkillBreakdown();
        }

        OverlayModePopup.IsOpen = false;
        e.Handled = true;
    }
}
