using System.IO;
using System.Text.Json;

namespace AionDPS.Ui;

/// <summary>
/// The program's settings, kept whole in one JSON file. Callers load fresh, change their fields and
/// save, so windows that save in turn keep each other's changes.
/// </summary>
public sealed class MeterSettings
{
    /// <summary>Resting overlay opacity while the user has not chosen one.</summary>
    private const double DefaultOverlayOpacity = 0.65;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Set when the file could not be opened, so Save leaves it as it is.</summary>
    private bool _unreadable;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "settings.json");

    // Capture
    public string? CaptureAdapterId { get; set; }
    public string? Aion2CharacterName { get; set; }
    public bool DebugLogging { get; set; }
    public bool SaveRawPackets { get; set; }

    // Targeting
    public string? TargetSelection { get; set; } = "WindowedDps";
    public int TargetSelectionWindowSeconds { get; set; } = 30;
    public int AllTargetsWindowSeconds { get; set; } = 30;
    public string? TrainingTargetSelection { get; set; } = "HighestDamage";

    // View
    public string? ViewScope { get; set; } = "All";
    public int MaxPlayersDisplayed { get; set; } = 6;
    public bool ShowShareBars { get; set; } = true;
    public bool ShowDamageTaken { get; set; }
    public bool ShowBossHp { get; set; } = true;
    public bool ShowTotalDps { get; set; }
    public bool ShowPing { get; set; }
    public bool RoundDps { get; set; } = true;
    public bool PinSelfToTop { get; set; }
    public bool AutoResetEnabled { get; set; }
    public int AutoResetSeconds { get; set; } = 10;
    public string Language { get; set; } = "pt";
    public string Theme { get; set; } = "Dark";
    public double FontSize { get; set; } = 12;
    public string DetailsMonitorDevice { get; set; } = "";

    // Main window
    public bool AlwaysOnTopOnStartup { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    // DPS overlay
    public string OverlayStyle { get; set; } = "Compact";
    public double OverlayScale { get; set; } = 1.0;
    public double? OverlayOpacity { get; set; }
    public bool OverlayOpacityCustomized { get; set; }
    public double? CombatOverlayRight { get; set; }
    public double? CombatOverlayTop { get; set; }
    public bool DpsOverlayOpen { get; set; } = true;

    // Content checklist overlay
    public bool ContentOverlayOpen { get; set; } = true;
    public double? ContentOverlayWidth { get; set; }
    public double? ContentOverlayHeight { get; set; }
    public double ContentOverlayScale { get; set; } = 1.0;
    public double? ContentOverlayLeft { get; set; }
    public double? ContentOverlayTop { get; set; }
    public double ContentOverlayOpacity { get; set; } = DefaultOverlayOpacity;
    public bool ContentOverlayOpacityCustomized { get; set; }
    public bool ContentOverlayCollapsed { get; set; }
    public int ContentOverlayLayoutVersion { get; set; }

    // Timer overlay
    public bool TimerOverlayOpen { get; set; } = true;
    public double? TimerOverlayLeft { get; set; }
    public double? TimerOverlayTop { get; set; }
    public double TimerOverlayOpacity { get; set; } = DefaultOverlayOpacity;
    public bool TimerOverlayOpacityCustomized { get; set; }
    public List<string> TimerOverlayReminderKeys { get; set; } = [];

    // Pet, PvP target, group lobby overlays and control bar
    public bool PetOverlayEnabled { get; set; } = true;
    public bool PetOverlayOpen { get; set; } = true;
    public bool PetProgressOverlayOpen { get; set; } = true;
    public double? PetTrackerOverlayLeft { get; set; }
    public double? PetTrackerOverlayTop { get; set; }
    public double? PetProgressOverlayLeft { get; set; }
    public double? PetProgressOverlayTop { get; set; }
    public bool PvpTargetOverlayOpen { get; set; } = true;
    public double? PvpTargetOverlayLeft { get; set; }
    public double? PvpTargetOverlayTop { get; set; }
    public int PvpTargetOverlayPlacementVersion { get; set; }
    public double? GroupLobbyOverlayLeft { get; set; }
    public double? GroupLobbyOverlayTop { get; set; }
    public double GroupLobbyOverlayOpacity { get; set; } = DefaultOverlayOpacity;
    public bool GroupLobbyOverlayCollapsed { get; set; }
    public double? OverlayControlBarLeft { get; set; }
    public double? OverlayControlBarTop { get; set; }
    public double OverlayControlBarScale { get; set; } = 1.0;
    public bool OverlayControlBarCollapsed { get; set; }

    // Fight history; recording is opt-in.
    public bool RecordFightHistory { get; set; }
    public int HistoryRetentionDays { get; set; } = 30;
    public int HistoryMaxFights { get; set; } = 500;

    // Hotkeys; an empty text means no hotkey.
    public string HotkeyPause { get; set; } = "";
    public string HotkeyOverlayLock { get; set; } = "";
    public string HotkeyCopyDamage { get; set; } = "";
    public string HotkeyClear { get; set; } = "";
    public string HotkeyUploadBoss { get; set; } = "";
    public string HotkeyMode { get; set; } = "";
    public string HotkeyHideUi { get; set; } = "";

    // Event timers and alerts; every alert starts on at 30%.
    public bool RiftTimerEnabled { get; set; } = true;
    public bool ShugoTimerEnabled { get; set; } = true;
    public bool DimensionalInvasionTimerEnabled { get; set; } = true;
    public int RiftAlertMinutes { get; set; } = 10;
    public double NotificationVolume { get; set; } = 0.3;
    public List<uint> DisabledFieldBossNotificationIds { get; set; } = [];
    public string ScheduleServerRegion { get; set; } = "na-east";
    public string ScheduleDisplayRegion { get; set; } = "brazil";

    // Uploads, updates, presence and launcher; automatic uploads are opt-in.
    public bool AutoUploadBoss { get; set; }
    public bool AutoUploadProfile { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool DiscordRichPresence { get; set; }
    public bool LauncherDarkMode { get; set; } = true;

    // Legal acceptance, written by LegalDocuments.RecordAcceptance.
    public string? AcceptedLegalVersion { get; set; }
    public DateTimeOffset? LegalAcceptedAtUtc { get; set; }

    /// <summary>
    /// The DPS overlay's resting opacity: the stored value, kept within the slider's 0.2–1, once
    /// the user has chosen one; the default otherwise.
    /// </summary>
    public double ResolveOverlayOpacity() =>
        OverlayOpacityCustomized && OverlayOpacity is { } opacity
            ? Math.Clamp(opacity, 0.2, 1)
            : DefaultOverlayOpacity;

    /// <summary>
    /// A missing, unreadable or malformed file loads as the defaults; a locked or denied one is
    /// not written over by their Save.
    /// </summary>
    public static MeterSettings Load()
    {
        var path = FilePath;
        lock (Gate)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<MeterSettings>(File.ReadAllText(path), Options) ?? new MeterSettings()
                    : new MeterSettings();
            }
            catch (JsonException)
            {
                return new MeterSettings();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new MeterSettings { _unreadable = true };
            }
        }
    }

    public void Save()
    {
        var path = FilePath;
        if (_unreadable) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a side file and then moving it means an interrupted write leaves the
                // previous file intact.
                var temporaryPath = path + ".tmp";
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, Options));
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
