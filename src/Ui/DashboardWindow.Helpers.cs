/*
 * Builds Portuguese display text for countdowns and event schedules, resolves field boss map names
 * and catalog entries, and passes live combo box selections to the meter. The static formatters
 * are pure. The handlers read each selected item's Tag string and fall back to a default when
 * nothing is selected.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat;
using AionDPS.History;
using AionDPS.Account;
using Microsoft.Win32;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    private static readonly JsonSerializerOptions LauncherJson = new(JsonSerializerDefaults.Web);
    private static readonly string[] ObsOverlayKeys = ["dps", "checklist", "pets", "map", "status"];
    internal static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromMinutes(5);
    internal static string FormatRemaining(TimeSpan remaining)
    {
        // Zero or negative time shows as "agora".
        if (remaining <= TimeSpan.Zero) return "agora";
        // For example, 1 day 2h 5min gives "em 1d 02h 05min", and 90 minutes gives "em 01:30:00".
        return remaining.TotalDays >= 1
            ? $"em {(int)remaining.TotalDays}d {remaining.Hours:00}h {remaining.Minutes:00}min"
            : $"em {(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
    }
    internal static string FormatSchedule(Schedule.ScheduledEvent scheduled)
    {
        // Only the first repeat rule is shown. When Repeats is null or empty, the Always flag
        // picks the label.
        var repeat = scheduled.Repeats?.FirstOrDefault();
        if (repeat is null) return scheduled.Always ? "Sempre disponível" : "Agenda regional";
        // Seven listed days count as daily. Other intervals on daily rules fall through to the day
        // list.
        bool daily = repeat.Days.Count == 7;
        if (daily && repeat.EveryMinutes == 60) return "Todos os dias · a cada hora";
        if (daily && repeat.EveryMinutes == 180) return "Todos os dias · a cada 3 horas";
        if (daily && repeat.EveryMinutes >= 1440) return $"Todos os dias · {repeat.First:hh\\:mm}";
        string[] days = ["dom", "seg", "ter", "qua", "qui", "sex", "sáb"];
        // Day indexes are clamped to 0–6, so out-of-range values show as "dom" or "sáb" instead of
        // throwing.
        return string.Join(", ", repeat.Days.Select(day => days[Math.Clamp(day, 0, 6)])) + " · " + repeat.First.ToString(@"hh\:mm");
    }
    internal static string FieldBossMapName(uint mapId) => mapId switch { 20 => "Abismo Inferior", 22 => "Abismo Médio", 23 => "Abismo Superior", 1010 => "Verteron", 1110 => "Altgard", _ => $"Mapa {mapId:N0}" };
    internal static bool FieldBossIsAbyss(uint mapId) => mapId is 20 or 22 or 23;
    /// <summary>
    /// A published entry is used only if its MapId matches the snapshot. Otherwise a placeholder is
    /// built, tagged "Abismo" on maps 20, 22 and 23.
    /// </summary>
    internal static Aion2.Research.FieldBossCatalogEntry FieldBossEntry(Aion2.Research.FieldBossSnapshot snapshot, Aion2.Research.FieldBossReading reading) =>
        Aion2.Research.FieldBossCatalog.All.TryGetValue(reading.Id, out var published) && published.MapId == snapshot.MapId
            ? published
            : new Aion2.Research.FieldBossCatalogEntry { Id = reading.Id, MapId = snapshot.MapId, Name = $"Chefe de campo #{reading.Id}", Map = FieldBossMapName(snapshot.MapId), Tag = FieldBossIsAbyss(snapshot.MapId) ? "Abismo" : "" };

    private void OnLiveCombatModeChanged(object sender, SelectionChangedEventArgs e)
        => _meter.SetCombatMode((LiveModeSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? "Damage");

    private void OnLiveCombatScopeChanged(object sender, SelectionChangedEventArgs e)
        => _meter.SetCombatScope((LiveScopeSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? "Group");

    /// <summary>
    /// Yields an empty sequence when no history is found for the fight.
    /// </summary>
    private IEnumerable<string> AvailableClassFilters(FightSummary fight) => _meter.LoadFightHistory(fight.Id)?.Participants.Select(p => p.ClassName) ?? [];
}
