using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Schedule;

/// <summary>
/// Reads a JSON boolean also when the schedule writes it as a number (0 is false) or a string
/// ("true", "1", "yes"); null and anything else read as false.
/// </summary>
public sealed class TolerantBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.Number => reader.TryGetDouble(out var number) && number != 0,
            JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() is "true" or "1" or "yes",
            _ => false,
        };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
