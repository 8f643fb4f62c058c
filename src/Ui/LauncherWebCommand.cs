/*
 * Turns JSON text from the embedded web launcher into LauncherWebCommand records. Only message
 * types in a fixed allow-list are accepted. The String, Boolean, Int64 and Int32 accessors read
 * one named payload property and return null when the payload is not an object, the property is
 * missing, or the value has the wrong JSON kind. A quoted "true" or a fractional number is treated
 * as the wrong kind. Int32 also returns null for an integer outside the 32-bit range, such as
 * 3000000000.
 */
using System.Text.Json;

namespace AionDPS.Ui;

/// <summary>A versioned command received from the embedded web launcher.</summary>
public sealed record LauncherWebCommand(string Id, string Type, JsonElement Payload)
{
    /// <summary>Supported bridge protocol version.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// Ordinal comparison makes the type match exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "app.ready", "app.refresh", "app.page", "window.drag", "window.minimize", "window.maximize", "window.close",
        "overlay.open", "share.start", "share.stop", "share.stopped", "share.copy", "share.heartbeat", "live.pause", "live.reset", "live.mode", "live.scope", "live.pvp",
        "player.details", "history.refresh", "history.select", "history.load", "history.delete", "history.share", "character.refresh", "character.profile", "character.share", "pets.refresh", "pets.pin", "map.region", "map.refresh", "timer.toggle", "timer.boss.toggle", "timer.volume", "timer.test",
        "account.login", "account.register", "account.discord", "account.signout", "settings.save", "obs.toggle", "obs.copy",
        "obs.open", "npcap.install", "npcap.verify", "update.check", "update.apply", "diagnostic.save", "diagnostic.send",
        "legal.open", "external.open"
    };

    /// <summary>Parses one JSON command, rejecting unknown messages and oversized payloads.</summary>
    public static bool TryParse(string json, out LauncherWebCommand? command)
    {
        command = null;
        // Empty text, or text longer than 65,536 characters, is rejected before any parsing work.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The root must be an object with a string "type"; anything else yields false rather
            // than an exception.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return false;
            var messageType = type.GetString() ?? "";
            if (!Allowed.Contains(messageType)) return false;
            // A missing or non-string "id" becomes an empty string, not null.
            var id = root.TryGetProperty("id", out var identifier) && identifier.ValueKind == JsonValueKind.String ? identifier.GetString() ?? "" : "";
            // Clone copies the payload out of the pooled document, which is disposed when this
            // method returns. A missing payload stays default with kind Undefined, so every
            // accessor returns null.
            var payload = root.TryGetProperty("payload", out var value) ? value.Clone() : default;
            command = new LauncherWebCommand(id, messageType, payload);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Returns a payload string or <see langword="null"/>.</summary>
    public string? String(string name) => Payload.ValueKind == JsonValueKind.Object &&
                                           Payload.TryGetProperty(name, out var value) &&
                                           value.ValueKind == JsonValueKind.String
        ? value.GetString() : null;

    /// <summary>Returns a typed payload boolean or <see langword="null"/>.</summary>
    public bool? Boolean(string name) => Payload.ValueKind != JsonValueKind.Object ||
                                           !Payload.TryGetProperty(name, out var value) ||
                                           value.ValueKind is not JsonValueKind.True and not JsonValueKind.False
        ? null : value.GetBoolean();

    /// <summary>Returns a typed payload integer or <see langword="null"/>.</summary>
    public long? Int64(string name) => Payload.ValueKind == JsonValueKind.Object &&
                                        Payload.TryGetProperty(name, out var value) &&
                                        value.ValueKind == JsonValueKind.Number &&
                                        value.TryGetInt64(out var number)
        ? number : null;

    /// <summary>Returns a typed 32-bit payload integer or <see langword="null"/>.</summary>
    public int? Int32(string name) => Int64(name) is >= int.MinValue and <= int.MaxValue
        ? (int)Int64(name)!.Value : null;
}
