/*
 * Fills each control from the settings object passed in, and on Save checks every typed number and
 * hotkey, writes all values back into that same object, raises Saved and closes. Cancel closes
 * without writing anything. Each combo box item keeps its setting value in Tag:
 * DashboardWindow.SelectSetting picks the matching item when the window opens, and SelectedTag
 * reads it back on Save. Numbers are shown and parsed in the invariant culture, except the font
 * size, which uses the current culture both ways.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AionDPS.Aion2.Capture;

namespace AionDPS.Ui;

/// <summary>
/// Edits the settings the meter reads back when <see cref="Saved"/> fires: capture, meter rows,
/// theme and font, fight history and the global hotkeys. The owner saves the edited object.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Edited in place: the owner keeps the same reference, so the values written on Save are
    /// already in it when Saved fires.
    /// </summary>
    private readonly MeterSettings _settings;

    /// <summary>
    /// Raised only from OnSaveClicked, after every check passes and every value is written; Cancel
    /// and the title-bar close never raise it.
    /// </summary>
    public event Action? Saved;

    public SettingsWindow(MeterSettings settings)
    {
        _settings = settings;
        // Must run before any box is touched, because it creates the named controls.
        InitializeComponent();

        // Tag "" is the automatic entry, "all" means every adapter, and any other tag is an
        // adapter id from CaptureAdapters.
        AdapterBox.Items.Add(new ComboBoxItem { Content = "Automático (VPN e ExitLag)", Tag = "" });
        AdapterBox.Items.Add(new ComboBoxItem { Content = "Todos os adaptadores", Tag = "all" });
        foreach (var adapter in CaptureAdapters.List())
            AdapterBox.Items.Add(new ComboBoxItem { Content = adapter.Label, Tag = adapter.Id });
        // A null stored id becomes "", so the automatic entry is the one selected.
        DashboardWindow.SelectSetting(AdapterBox, settings.CaptureAdapterId ?? "");
        CharacterNameBox.Text = settings.Aion2CharacterName ?? "";
        DebugLoggingBox.IsChecked = settings.DebugLogging;
        SaveRawPacketsBox.IsChecked = settings.SaveRawPackets;

        MaxPlayersBox.Text = settings.MaxPlayersDisplayed.ToString(CultureInfo.InvariantCulture);
        ShowShareBarsBox.IsChecked = settings.ShowShareBars;
        ShowDamageTakenBox.IsChecked = settings.ShowDamageTaken;
        ShowBossHpBox.IsChecked = settings.ShowBossHp;
        ShowTotalDpsBox.IsChecked = settings.ShowTotalDps;
        RoundDpsBox.IsChecked = settings.RoundDps;
        PinSelfToTopBox.IsChecked = settings.PinSelfToTop;
        AutoResetBox.IsChecked = settings.AutoResetEnabled;
        AutoResetSecondsBox.Text = settings.AutoResetSeconds.ToString(CultureInfo.InvariantCulture);
        PetOverlayEnabledBox.IsChecked = settings.PetOverlayEnabled;
        DiscordRichPresenceBox.IsChecked = settings.DiscordRichPresence;
        // The empty device is the default: the details window opens beside its owner.
        DetailsMonitorBox.Items.Add(new ComboBoxItem { Content = "Junto à janela do medidor", Tag = "" });
        // There is one entry for each monitor present when the window opens, tagged with its
        // device name, which is what DetailsMonitorDevice stores.
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            DetailsMonitorBox.Items.Add(new ComboBoxItem
            {
                Content = $"{screen.DeviceName} ({screen.Bounds.Width}x{screen.Bounds.Height}){(screen.Primary ? " · principal" : "")}",
                Tag = screen.DeviceName
            });
        }
        DashboardWindow.SelectSetting(DetailsMonitorBox, settings.DetailsMonitorDevice);

        DashboardWindow.SelectSetting(ThemeBox, settings.Theme);
        // The current culture here matches the parse on Save, so 12.5 shown as "12,5" in a comma
        // culture reads back as 12.5.
        FontSizeBox.Text = settings.FontSize.ToString(CultureInfo.CurrentCulture);

        RecordHistoryBox.IsChecked = settings.RecordFightHistory;
        RetentionDaysBox.Text = settings.HistoryRetentionDays.ToString(CultureInfo.InvariantCulture);
        MaxFightsBox.Text = settings.HistoryMaxFights.ToString(CultureInfo.InvariantCulture);

        HotkeyPauseBox.Text = settings.HotkeyPause;
        HotkeyOverlayLockBox.Text = settings.HotkeyOverlayLock;
        HotkeyCopyDamageBox.Text = settings.HotkeyCopyDamage;
        HotkeyClearBox.Text = settings.HotkeyClear;
        HotkeyUploadBossBox.Text = settings.HotkeyUploadBoss;
        HotkeyModeBox.Text = settings.HotkeyMode;
    }

    /// <summary>
    /// Gives "" when nothing is selected or the tag is not a string, so callers never get null.
    /// </summary>
    private static string SelectedTag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Everything is read before anything is written, so a field the user must fix leaves the
        // settings object untouched.
        if (!int.TryParse(MaxPlayersBox.Text, out var maxPlayers) || maxPlayers is < 1 or > 48)
        {
            // Each check stops at the first bad field, so only one message shows at a time. For
            // example "0", "49" or "abc" all land here.
            ErrorText.Text = "Jogadores exibidos: de 1 a 48.";
            return;
        }
        if (!int.TryParse(AutoResetSecondsBox.Text, out var autoResetSeconds) || autoResetSeconds is < 1 or > 600)
        {
            ErrorText.Text = "Zerar após: de 1 a 600 segundos.";
            return;
        }
        if (!double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var fontSize) || fontSize is < 8 or > 32)
        {
            ErrorText.Text = "Fonte: de 8 a 32.";
            return;
        }
        // Zero passes for both fields. The check stops at the first failure, so a bad retention
        // value is reported before the fight count is parsed.
        if (!int.TryParse(RetentionDaysBox.Text, out var retentionDays) || retentionDays < 0 ||
            !int.TryParse(MaxFightsBox.Text, out var maxFights) || maxFights < 0)
        {
            ErrorText.Text = "Histórico: use números inteiros de 0 para cima.";
            return;
        }
        var hotkeys = new[] { HotkeyPauseBox, HotkeyOverlayLockBox, HotkeyCopyDamageBox, HotkeyClearBox, HotkeyUploadBossBox, HotkeyModeBox };
        // A filled box must read as a hotkey; an empty one means no hotkey.
        if (hotkeys.FirstOrDefault(box => box.Text.Trim().Length > 0 && HotkeyBinding.Parse(box.Text) is null) is { } badHotkey)
        {
            ErrorText.Text = $"Atalho inválido: {badHotkey.Text.Trim()}";
            return;
        }

        var adapterId = SelectedTag(AdapterBox);
        // The automatic entry is kept as null, as the dashboard stores it.
        _settings.CaptureAdapterId = adapterId.Length == 0 ? null : adapterId;
        // The name is trimmed, and a blank or whitespace-only box is saved as null.
        _settings.Aion2CharacterName = string.IsNullOrWhiteSpace(CharacterNameBox.Text) ? null : CharacterNameBox.Text.Trim();
        _settings.DebugLogging = DebugLoggingBox.IsChecked == true;
        _settings.SaveRawPackets = SaveRawPacketsBox.IsChecked == true;
        _settings.MaxPlayersDisplayed = maxPlayers;
        _settings.ShowShareBars = ShowShareBarsBox.IsChecked == true;
        _settings.ShowDamageTaken = ShowDamageTakenBox.IsChecked == true;
        _settings.ShowBossHp = ShowBossHpBox.IsChecked == true;
        _settings.ShowTotalDps = ShowTotalDpsBox.IsChecked == true;
        _settings.RoundDps = RoundDpsBox.IsChecked == true;
        _settings.PinSelfToTop = PinSelfToTopBox.IsChecked == true;
        _settings.AutoResetEnabled = AutoResetBox.IsChecked == true;
        _settings.AutoResetSeconds = autoResetSeconds;
        _settings.PetOverlayEnabled = PetOverlayEnabledBox.IsChecked == true;
        _settings.DiscordRichPresence = DiscordRichPresenceBox.IsChecked == true;
        // Unlike the adapter, the beside-the-meter entry is kept as "" rather than null.
        _settings.DetailsMonitorDevice = SelectedTag(DetailsMonitorBox);
        _settings.Theme = SelectedTag(ThemeBox);
        _settings.FontSize = fontSize;
        _settings.RecordFightHistory = RecordHistoryBox.IsChecked == true;
        _settings.HistoryRetentionDays = retentionDays;
        _settings.HistoryMaxFights = maxFights;
        // Hotkeys are saved trimmed, so an empty box is stored as "".
        _settings.HotkeyPause = HotkeyPauseBox.Text.Trim();
        _settings.HotkeyOverlayLock = HotkeyOverlayLockBox.Text.Trim();
        _settings.HotkeyCopyDamage = HotkeyCopyDamageBox.Text.Trim();
        _settings.HotkeyClear = HotkeyClearBox.Text.Trim();
        _settings.HotkeyUploadBoss = HotkeyUploadBossBox.Text.Trim();
        _settings.HotkeyMode = HotkeyModeBox.Text.Trim();

        // Raised before Close, so the owner's handler runs while this window is still open.
        Saved?.Invoke();
        Close();
    }

    /// <summary>
    /// Nothing is written, so the settings object keeps the values it had when the window opened.
    /// </summary>
    private void OnCancelClicked(object sender, RoutedEventArgs e) => Close();
}
