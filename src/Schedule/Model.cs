using System.Text.Json.Serialization;

namespace AionDPS.Schedule;

/// <summary>
/// Deserialized from JSON; properties absent from the input take these defaults, so Dates and
/// Repeats may be null while the string fields default to empty. Always goes through a tolerant
/// converter.
/// </summary>
public sealed record ScheduledEvent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("players")] string Players,
    [property: JsonPropertyName("names")] IReadOnlyDictionary<string, string> Names,
    [property: JsonPropertyName("windows")] IReadOnlyList<EventWindow> Windows,
    [property: JsonPropertyName("always"), JsonConverter(typeof(TolerantBoolConverter))] bool Always = false,
    [property: JsonPropertyName("dates")] IReadOnlyList<EventDate>? Dates = null,
    [property: JsonPropertyName("repeats")] IReadOnlyList<EventRepeat>? Repeats = null,
    [property: JsonPropertyName("icon")] string? Icon = "",
    [property: JsonPropertyName("description")] string? Description = "",
    [property: JsonPropertyName("imagePath")] string? ImagePath = "")
{
    /// <summary>The event's display name in <paramref name="language"/>, falling back to English then the id.</summary>
    public string NameIn(string language) =>
        Names.TryGetValue(language, out var name) ? name : Names.TryGetValue("en", out var en) ? en : Id;
}

/// <summary>
/// One occurrence of a <see cref="ScheduledEvent"/>. For an always-on event
/// <see cref="IsAlways"/> is true and the occurrence counts as active at any time.
/// </summary>
public sealed record EventOccurrence(
    ScheduledEvent Event,
    DateTime Start,
    DateTime End,
    DateTime? ServerStart = null,
    DateTime? ServerEnd = null)
{
    public bool IsAlways => Event.Always;
    /// <summary>
    /// Half-open window: active from Start inclusive up to End exclusive. A zero-length or inverted
    /// window (End &lt;= Start) is never active, while an always-on event is active at any moment
    /// regardless of its times.
    /// </summary>
    public bool IsActiveAt(DateTime now) => IsAlways || (End > Start && Start <= now && now < End);
}

/// <summary>A timezone plus a display label.</summary>
public sealed record ScheduleRegion(string Id, string Label, string TimeZoneId);
