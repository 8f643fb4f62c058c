using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AionDPS.Schedule;

public sealed record EventWindow(IReadOnlyList<int> Days, TimeSpan Start, TimeSpan End);

public sealed record EventDate(DateTime At, int Minutes);

/// <summary>
/// Plain records; nothing here validates days, intervals or durations.
/// </summary>
public sealed record EventRepeat(IReadOnlyList<int> Days, TimeSpan First, int EveryMinutes, int DurationMinutes);

/// <summary>The occurrences that are active at the evaluated time.</summary>
public sealed record ScheduleEvaluation(IReadOnlyList<EventOccurrence> Active);

/// <summary>
/// The event schedule from assets/aion2/schedule/events.json (read once; a missing or broken file
/// gives no events), its regions and the occurrences of each event. Schedule times are wall-clock
/// times in the schedule zone; occurrences carry them converted to the display zone in
/// Start/End and as written in ServerStart/ServerEnd. Days are numbered from Sunday (0).
/// </summary>
public static class EventSchedule
{
    private static readonly Lazy<IReadOnlyList<ScheduledEvent>> Definitions = new(Load);

    private static readonly ScheduleRegion[] DisplayRegions = [new("brazil", "Brasília", "America/Sao_Paulo")];
    private static readonly ScheduleRegion[] ServerRegions = [new("na-east", "América do Norte (Leste)", "America/New_York")];

    /// <summary>Every event, evaluated at the moment of the call.</summary>
    public static IReadOnlyList<ScheduleEntry> Events
    {
        get
        {
            var nowUtc = DateTime.UtcNow;
            return Definitions.Value.Select(item => new ScheduleEntry(item, nowUtc)).ToArray();
        }
    }

    /// <summary>Unknown ids fall back to the first region.</summary>
    public static ScheduleRegion DisplayRegion(string id) => Region(DisplayRegions, id);

    /// <summary>Unknown ids fall back to the first region.</summary>
    public static ScheduleRegion ServerRegion(string id) => Region(ServerRegions, id);

    /// <summary>Accepts IANA or Windows ids; an unknown id gives UTC.</summary>
    public static TimeZoneInfo ResolveTimeZone(string timeZoneId)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>The first occurrence that starts after <paramref name="now"/> (display time), or null.</summary>
    public static EventOccurrence? NextAfter(ScheduleEntry item, DateTime now, TimeZoneInfo scheduleZone, TimeZoneInfo displayZone) =>
        NextAfter(item.Event, now, scheduleZone, displayZone);

    /// <summary>
    /// Occurrences active at <paramref name="now"/> (display time), counting each as active from
    /// <paramref name="lead"/> before its start; an always-on event is always active.
    /// </summary>
    public static ScheduleEvaluation Evaluate(IEnumerable<ScheduleEntry> items, DateTime now, TimeSpan lead, TimeZoneInfo scheduleZone, TimeZoneInfo displayZone) =>
        new(items.SelectMany(item => ActiveAt(item.Event, now, lead, scheduleZone, displayZone)).ToArray());

    internal static EventOccurrence? NextAfter(ScheduledEvent item, DateTime now, TimeZoneInfo scheduleZone, TimeZoneInfo displayZone) =>
        Around(item, now, scheduleZone, displayZone).Where(occurrence => occurrence.Start > now).MinBy(occurrence => occurrence.Start);

    internal static IReadOnlyList<EventOccurrence> ActiveAt(ScheduledEvent item, DateTime now, TimeSpan lead, TimeZoneInfo scheduleZone, TimeZoneInfo displayZone)
    {
        if (item.Always) return [new EventOccurrence(item, now, now)];
        return Around(item, now, scheduleZone, displayZone)
            .Where(occurrence => occurrence.End > occurrence.Start && occurrence.Start - lead <= now && now < occurrence.End)
            .OrderBy(occurrence => occurrence.Start)
            .ToArray();
    }

    /// <summary>
    /// Occurrences of the days from one before <paramref name="now"/> to eight after, so windows
    /// that cross midnight and the next week's first occurrence are both seen; dated occurrences
    /// are all included.
    /// </summary>
    private static IEnumerable<EventOccurrence> Around(ScheduledEvent item, DateTime now, TimeZoneInfo scheduleZone, TimeZoneInfo displayZone)
    {
        var serverToday = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(now, DateTimeKind.Unspecified), displayZone, scheduleZone).Date;
        var starts = new List<(DateTime Start, DateTime End)>();
        for (var day = serverToday.AddDays(-1); day <= serverToday.AddDays(8); day = day.AddDays(1))
        {
            var weekday = (int)day.DayOfWeek;
            foreach (var window in item.Windows ?? [])
            {
                if (!window.Days.Contains(weekday)) continue;
                // An end at or before the start closes the window on the next day.
                var end = day + window.End;
                starts.Add((day + window.Start, window.End > window.Start ? end : end.AddDays(1)));
            }
            foreach (var repeat in item.Repeats ?? [])
            {
                if (!repeat.Days.Contains(weekday)) continue;
                // Repeats run from First until the end of the day; a non-positive interval runs once.
                var step = TimeSpan.FromMinutes(repeat.EveryMinutes > 0 ? repeat.EveryMinutes : 1440);
                for (var time = repeat.First; time < TimeSpan.FromDays(1); time += step)
                    starts.Add((day + time, day + time + TimeSpan.FromMinutes(repeat.DurationMinutes)));
            }
        }
        foreach (var date in item.Dates ?? [])
            starts.Add((date.At, date.At.AddMinutes(date.Minutes)));

        // A time that the schedule zone skips (the hour lost to daylight saving) has no occurrence.
        return starts
            .Select(pair => (Start: DateTime.SpecifyKind(pair.Start, DateTimeKind.Unspecified), End: DateTime.SpecifyKind(pair.End, DateTimeKind.Unspecified)))
            .Where(pair => !scheduleZone.IsInvalidTime(pair.Start) && !scheduleZone.IsInvalidTime(pair.End))
            .Select(pair => new EventOccurrence(
                item,
                TimeZoneInfo.ConvertTime(pair.Start, scheduleZone, displayZone),
                TimeZoneInfo.ConvertTime(pair.End, scheduleZone, displayZone),
                pair.Start,
                pair.End));
    }

    private static ScheduleRegion Region(ScheduleRegion[] regions, string id) =>
        regions.FirstOrDefault(region => string.Equals(region.Id, id, StringComparison.OrdinalIgnoreCase)) ?? regions[0];

    private static IReadOnlyList<ScheduledEvent> Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "schedule", "events.json");
        try
        {
            if (!File.Exists(path)) return [];
            var document = JsonSerializer.Deserialize<EventDocument>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return document?.Events ?? [];
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private sealed class EventDocument
    {
        public List<ScheduledEvent> Events { get; set; } = [];
    }
}
