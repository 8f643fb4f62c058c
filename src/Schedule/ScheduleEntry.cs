using System.Globalization;

namespace AionDPS.Schedule;

/// <summary>
/// A <see cref="ScheduledEvent"/> as the launcher lists it at one moment: its phase, labels and
/// the UTC times of its current or next occurrence, worked out in the "brazil" display zone for
/// both the schedule and the display.
/// </summary>
public sealed class ScheduleEntry
{
    /// <summary>Alerts go off this long before an occurrence starts.</summary>
    public static readonly TimeSpan AlertLead = TimeSpan.FromMinutes(5);

    private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-BR");

    public ScheduleEntry(ScheduledEvent scheduled, DateTime nowUtc)
    {
        Event = scheduled;
        var zone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
        var now = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
        var current = scheduled.Always ? null : EventSchedule.ActiveAt(scheduled, now, TimeSpan.Zero, zone, zone).FirstOrDefault();
        var next = EventSchedule.NextAfter(scheduled, now, zone, zone);
        var soon = current is null && next is not null && next.Start - now <= AlertLead;
        DateTime Utc(DateTime? time) => time is { } value ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), zone) : nowUtc;

        IsFeatured = current is not null || soon;
        Phase = scheduled.Always ? "Sempre ativo" : current is not null ? "Ativo agora" : soon ? "Em breve" : next is not null ? "Agendado" : "Sem horário";
        Badge = current is not null ? "AO VIVO" : soon ? "EM BREVE" : null;
        TimeLabel = scheduled.Always
            ? "Sempre disponível"
            : current is not null
                ? $"Até {current.End:HH:mm}"
                : next is null
                    ? "Horário indisponível"
                    : (next.Start.Date - now.Date).Days switch
                    {
                        0 => $"Hoje às {next.Start:HH:mm}",
                        1 => $"Amanhã às {next.Start:HH:mm}",
                        _ => next.Start.ToString("ddd dd/MM 'às' HH:mm", Portuguese)
                    };
        NextStartUtc = Utc(next?.Start);
        NextEndUtc = Utc(next?.End);
        EventEndUtc = Utc((current ?? next)?.End);
        AlertStartUtc = NextStartUtc - AlertLead;
    }

    public ScheduledEvent Event { get; }
    public string Id => Event.Id;
    public string Kind => Event.Kind;
    public string? Icon => Event.Icon;
    public string? ImagePath => Event.ImagePath;
    public string NameIn(string language) => Event.NameIn(language);

    public string Name => Event.NameIn("pt");

    public string Category => Event.Kind.ToLowerInvariant() switch
    {
        "event" => "Evento",
        "boss" => "Chefe",
        "reset" => "Renovação",
        _ => Event.Kind
    };

    public string Summary => Event.Description ?? "";

    /// <summary>Who takes part, when the schedule says.</summary>
    public string? Observation => string.IsNullOrWhiteSpace(Event.Players) ? null : Event.Players;

    /// <summary>Active now, or starting within <see cref="AlertLead"/>.</summary>
    public bool IsFeatured { get; }
    public string Phase { get; }
    public string TimeLabel { get; }
    public string? Badge { get; }

    /// <summary>The next occurrence that starts after the evaluated moment (that moment when none).</summary>
    public DateTime NextStartUtc { get; }
    public DateTime NextEndUtc { get; }

    /// <summary>When the current occurrence ends, or else the next one.</summary>
    public DateTime EventEndUtc { get; }
    public DateTime AlertStartUtc { get; }
}
