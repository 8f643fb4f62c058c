/*
 * Tests the timer schedule: loading the bundled events, working out active and next occurrences
 * from weekly windows, repeats and fixed dates, converting between server and display time zones,
 * the labels ScheduleEntry shows, and the loose JSON forms of the "always" flag. Most tests build
 * a one-event schedule with the Event helper and query EventSchedule.ActiveAt or NextAfter at a
 * local time built by At. ActiveAt takes a lead time, a server zone and a display zone. NextAfter
 * takes both zones but no lead.
 */
using System.Text.Json;
using AionDPS.Schedule;

namespace AionDPS.Tests;

public class ScheduleTests
{
    /// <summary>
    /// ResolveTimeZone falls back to UTC for unknown ids, as RegionsAndZonesFallBack shows, so
    /// these two fields need the system time zone data to hold real zones.
    /// </summary>
    private static readonly TimeZoneInfo SaoPaulo = EventSchedule.ResolveTimeZone("America/Sao_Paulo");
    private static readonly TimeZoneInfo NewYork = EventSchedule.ResolveTimeZone("America/New_York");

    /// <summary>
    /// Omitted windows become an empty array, while dates and repeats stay null. The "pt" name is
    /// the only name the event carries.
    /// </summary>
    private static ScheduledEvent Event(
        EventWindow[]? windows = null, EventRepeat[]? repeats = null, EventDate[]? dates = null, bool always = false) =>
        new("sample", "event", "Todos", new Dictionary<string, string> { ["pt"] = "Amostra" }, windows ?? [], always, dates, repeats);

    /// <summary>
    /// Weekdays are numbered 0 = Sunday to 6 = Saturday, as the Saturday-night test confirms.
    /// </summary>
    private static readonly int[] EveryDay = [0, 1, 2, 3, 4, 5, 6];

    // 2026-12-13 is a Sunday.
    private static DateTime At(int day, int hour, int minute = 0) => new(2026, 12, day, hour, minute, 0);

    [Fact]
    public void ShippedScheduleLoadsEveryTimerEvent()
    {
        var ids = EventSchedule.Events.Select(item => item.Id).ToArray();
        Assert.Contains("rift_portals", ids);
        Assert.Contains("shugo_festa", ids);
        Assert.Contains("dimensional_invasions", ids);
        Assert.True(EventSchedule.Events.Single(item => item.Id == "daily_missions").Event.Always);
    }

    [Fact]
    public void WindowEndingBeforeItsStartRunsPastMidnight()
    {
        var saturdayNight = Event(windows: [new EventWindow([6], TimeSpan.FromHours(23), TimeSpan.FromHours(1))]);

        // At 00:30 on Sunday, the occurrence that began at 23:00 on Saturday is still running.
        var active = EventSchedule.ActiveAt(saturdayNight, At(13, 0, 30), TimeSpan.Zero, SaoPaulo, SaoPaulo);

        var occurrence = Assert.Single(active);
        Assert.Equal(At(12, 23), occurrence.Start);
        Assert.Equal(At(13, 1), occurrence.End);
        // At 01:00 exactly the occurrence has ended, so the end time is exclusive.
        Assert.Empty(EventSchedule.ActiveAt(saturdayNight, At(13, 1), TimeSpan.Zero, SaoPaulo, SaoPaulo));
    }

    [Theory]
    [InlineData(13, 23, 0, 14, 2)] // across midnight to the next day's first start
    [InlineData(13, 2, 30, 13, 5)] // the next repeat of the same day
    [InlineData(13, 5, 0, 13, 8)] // a start exactly at now is not after it
    public void RepeatsEveryIntervalFromTheFirstStart(int day, int hour, int minute, int nextDay, int nextHour)
    {
        // The event starts daily at 02:00, repeats every 180 minutes and lasts 60 minutes, so its
        // starts are 02:00, 05:00, 08:00 and so on up to 23:00.
        var everyThreeHours = Event(repeats: [new EventRepeat(EveryDay, TimeSpan.FromHours(2), 180, 60)]);

        var next = EventSchedule.NextAfter(everyThreeHours, At(day, hour, minute), SaoPaulo, SaoPaulo);

        Assert.Equal(At(nextDay, nextHour), next?.Start);
    }

    [Theory]
    [InlineData(0, 20)] // Sunday past this week's window: next Sunday
    [InlineData(6, 19)] // Saturday: the end of the same week
    public void WeeklyWindowsWrapToTheNextWeek(int weekday, int expectedDay)
    {
        var weekly = Event(windows: [new EventWindow([weekday], TimeSpan.FromHours(10), TimeSpan.FromHours(11))]);

        // Now is Sunday 13 at 12:00. A Sunday 10:00 window has passed, giving Sunday 20, while
        // Saturday gives the 19th.
        Assert.Equal(At(expectedDay, 10), EventSchedule.NextAfter(weekly, At(13, 12), SaoPaulo, SaoPaulo)?.Start);
    }

    [Fact]
    public void DatedOccurrencesEndTheSchedule()
    {
        var siege = Event(dates: [new EventDate(At(19, 20), 60)]);

        // The dated occurrence starts at 20:00 and lasts 60 minutes, so it ends at 21:00.
        Assert.Equal(At(19, 21), EventSchedule.NextAfter(siege, At(13, 12), SaoPaulo, SaoPaulo)?.End);
        // Once the only date has ended there is no next occurrence at all.
        Assert.Null(EventSchedule.NextAfter(siege, At(19, 21), SaoPaulo, SaoPaulo));
    }

    [Fact]
    public void ServerTimesAreShownInTheDisplayZone()
    {
        // 20:00 in New York (UTC-5 in December) is 22:00 in São Paulo (UTC-3).
        var sunday = Event(windows: [new EventWindow([0], TimeSpan.FromHours(20), TimeSpan.FromHours(21))]);

        var next = EventSchedule.NextAfter(sunday, At(13, 12), NewYork, SaoPaulo);

        // Start is given in the display zone and ServerStart in the server zone.
        Assert.Equal(At(13, 22), next?.Start);
        Assert.Equal(At(13, 20), next?.ServerStart);
    }

    [Fact]
    public void LeadCountsAnOccurrenceActiveBeforeItStarts()
    {
        var sunday = Event(windows: [new EventWindow([0], TimeSpan.FromHours(20), TimeSpan.FromHours(21))]);
        var now = At(13, 19, 56);

        // At 19:56 the 20:00 window has not begun. A five-minute lead reaches back to 19:55, so
        // the second call counts it as active.
        Assert.Empty(EventSchedule.ActiveAt(sunday, now, TimeSpan.Zero, SaoPaulo, SaoPaulo));
        Assert.Single(EventSchedule.ActiveAt(sunday, now, TimeSpan.FromMinutes(5), SaoPaulo, SaoPaulo));
    }

    [Fact]
    public void InstantResetsAreNeverActiveButComeNext()
    {
        // A zero-minute duration with a 1440-minute interval makes one instant per day at 05:00.
        var reset = Event(repeats: [new EventRepeat(EveryDay, TimeSpan.FromHours(5), 1440, 0)]);

        // A zero-length occurrence has no moment that counts as active, even its own start, so the
        // next one is the following day's.
        Assert.Empty(EventSchedule.ActiveAt(reset, At(13, 5), TimeSpan.Zero, SaoPaulo, SaoPaulo));
        Assert.Equal(At(14, 5), EventSchedule.NextAfter(reset, At(13, 5), SaoPaulo, SaoPaulo)?.Start);
    }

    [Fact]
    public void AlwaysOnEventIsActiveWithoutNextStart()
    {
        var always = Event(always: true);

        // The always-on occurrence is still active a week later, and NextAfter has no start to
        // report for it.
        Assert.True(Assert.Single(EventSchedule.ActiveAt(always, At(13, 3), TimeSpan.Zero, SaoPaulo, SaoPaulo)).IsActiveAt(At(20, 3)));
        Assert.Null(EventSchedule.NextAfter(always, At(13, 3), SaoPaulo, SaoPaulo));
    }

    [Fact]
    public void RegionsAndZonesFallBack()
    {
        // An unknown display region falls back to "brazil", while a known server region id comes
        // back as itself.
        Assert.Equal("brazil", EventSchedule.DisplayRegion("unknown").Id);
        Assert.Equal("na-east", EventSchedule.ServerRegion("na-east").Id);
        Assert.Equal(TimeZoneInfo.Utc, EventSchedule.ResolveTimeZone("Nowhere/Unknown"));
    }

    [Fact]
    public void EntryDescribesTheCurrentOccurrence()
    {
        var rift = Event(repeats: [new EventRepeat(EveryDay, TimeSpan.FromHours(2), 180, 60)]);
        // 05:30 UTC is 02:30 in São Paulo, inside the 02:00-03:00 occurrence.
        var entry = new ScheduleEntry(rift, new DateTime(2026, 12, 13, 5, 30, 0, DateTimeKind.Utc));

        Assert.True(entry.IsFeatured);
        Assert.Equal("Ativo agora", entry.Phase);
        Assert.Equal("AO VIVO", entry.Badge);
        Assert.Equal("Até 03:00", entry.TimeLabel);
        // DateTime equality compares ticks and ignores Kind, so these unspecified values match the
        // UTC results. 06:00 UTC is the 03:00 end in São Paulo, and 08:00 UTC is the 05:00 start
        // that follows.
        Assert.Equal(new DateTime(2026, 12, 13, 6, 0, 0), entry.EventEndUtc);
        Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 0), entry.NextStartUtc);
        // The alert starts five minutes before the next start.
        Assert.Equal(new DateTime(2026, 12, 13, 7, 55, 0), entry.AlertStartUtc);
    }

    /// <summary>
    /// 07:57 UTC is 04:57 in São Paulo, after the 07:55 alert start, which gives "Em breve". 06:30
    /// UTC is 03:30, which gives "Agendado". Both point at the 05:00 start.
    /// </summary>
    [Theory]
    [InlineData(7, 57, "Em breve", "Hoje às 05:00")]
    [InlineData(6, 30, "Agendado", "Hoje às 05:00")]
    public void EntryAnnouncesTheNextOccurrence(int utcHour, int utcMinute, string phase, string label)
    {
        var rift = Event(repeats: [new EventRepeat(EveryDay, TimeSpan.FromHours(2), 180, 60)]);

        var entry = new ScheduleEntry(rift, new DateTime(2026, 12, 13, utcHour, utcMinute, 0, DateTimeKind.Utc));

        Assert.Equal(phase, entry.Phase);
        Assert.Equal(label, entry.TimeLabel);
    }

    /// <summary>
    /// Numbers count as true unless they are zero. Strings are trimmed and matched without regard
    /// to case, so " Yes " is true, and "no" and null are false.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("1", true)]
    [InlineData("2.5", true)]
    [InlineData("\"true\"", true)]
    [InlineData("\" Yes \"", true)]
    [InlineData("\"1\"", true)]
    [InlineData("false", false)]
    [InlineData("0", false)]
    [InlineData("\"no\"", false)]
    [InlineData("null", false)]
    public void AlwaysFlagAcceptsLooseForms(string json, bool expected)
    {
        var scheduled = JsonSerializer.Deserialize<ScheduledEvent>(
            $$"""{"id":"x","kind":"event","players":"","names":{},"windows":[],"always":{{json}}}""");

        Assert.Equal(expected, scheduled!.Always);
    }
}
