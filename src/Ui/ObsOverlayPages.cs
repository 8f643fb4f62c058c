/*
 * Builds five small HTML pages for an OBS browser source from the application's state objects.
 * Render turns the request path into a key and picks a page builder, which gets one state object
 * through the caller's delegate after Read serializes it to a JsonElement. The builders read that
 * element only through Get, Items, Text and Number, so a missing, null or wrongly typed property
 * shows as empty text, "—" or no rows instead of failing. Each body goes into one shared HTML
 * shell that reloads every two seconds.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace AionDPS.Ui;

/// <summary>
/// The OBS Browser-source pages served by <see cref="ObsOverlayServer"/>: plain HTML that reloads
/// itself every two seconds, drawn from the same states the launcher is sent ("live", "home" and
/// "pets", asked for through <c>state</c>).
/// </summary>
internal static class ObsOverlayPages
{
    /// <summary>
    /// Web defaults write property names in camelCase, so a state property TotalDps is read here as
    /// "totalDps".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used by Number to group thousands with dots: 1234567.4 becomes "1.234.567".
    /// </summary>
    private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// A key with no title is returned as given; Render only calls this for its five known keys.
    /// </summary>
    public static string Title(string key) => key switch
    {
        "dps" => "DPS ao vivo",
        "checklist" => "Checklist do dia",
        "pets" => "Coleção de pets",
        "map" => "Mapa e monstros",
        "status" => "Status da leitura",
        _ => key
    };

    /// <summary>Renders the page at <paramref name="path"/>, such as "/dps"; any other path is 404.</summary>
    public static ObsHttpResponse Render(string path, Func<string, object?> state)
    {
        // Slashes are trimmed and case is dropped, so "/DPS/" and "dps" both give "dps".
        var key = path.Trim('/').ToLowerInvariant();
        // Three pages read the "home" state, and the map page reads "pets"; a null body means the
        // path matched no page.
        string? body = key switch
        {
            "dps" => Dps(Read(state("live"))),
            "checklist" => Checklist(Read(state("home"))),
            "pets" => Pets(Read(state("home"))),
            "map" => Map(Read(state("pets"))),
            "status" => Status(Read(state("home"))),
            _ => null
        };
        if (body is null)
            return ObsHttpResponse.Text("Página não encontrada.", "text/plain; charset=utf-8", 404);
        // The background is transparent so OBS composes the text over the scene, and the title is
        // HTML-encoded like every other text.
        return ObsHttpResponse.Text(
            "<!DOCTYPE html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"2\">" +
            $"<title>{Html(Title(key))}</title><style>" +
            "body{margin:0;padding:8px;background:transparent;color:#F4EFEB;font:600 15px 'Segoe UI',sans-serif;text-shadow:0 1px 2px #000}" +
            "table{border-collapse:collapse}td{padding:2px 8px}.muted{color:#A89F99}h1{font-size:16px;margin:0 0 6px}" +
            "</style></head><body>" + body + "</body></html>",
            "text/html; charset=utf-8");
    }

    private static string Dps(JsonElement live)
    {
        var text = new StringBuilder($"<h1>DPS {Number(live, "totalDps")} · {Text(live, "status")}</h1><table>");
        foreach (var row in Items(live, "rows"))
        {
            // A missing or non-numeric fillPercent gives 0, which draws no bar; 137 is held to
            // 100.
            var fill = Get(row, "fillPercent") is { ValueKind: JsonValueKind.Number } value ? Math.Clamp(value.GetDouble(), 0, 100) : 0;
            // The bar is a gradient behind the row, as wide as the player's share of the top damage.
            text.Append(CultureInfo.InvariantCulture,
                $"<tr style=\"background:linear-gradient(90deg,rgba(238,106,80,.4) {fill:0.#}%,transparent {fill:0.#}%)\">");
            // Text encodes string values and writes numbers raw, so a numeric rank prints as is.
            text.Append($"<td>{Text(row, "rank")}</td><td>{Text(row, "nameDisplay")}</td><td class=\"muted\">{Text(row, "className")}</td>");
            text.Append($"<td>{Text(row, "dpsCompact")}</td><td>{Text(row, "shareDisplay")}</td></tr>");
        }
        return text.Append("</table>").ToString();
    }

    /// <summary>
    /// Abyss time is shown as hours, minutes and seconds, such as 5400000 ms as "01:30:00", or "—"
    /// without a number.
    /// </summary>
    private static string Checklist(JsonElement home)
    {
        // Without counters, the default element is no object, so every line falls back to "—".
        var counters = Get(home, "counters") ?? default;
        // Shows "done / total" only when the total is a number: 1200 of 3000 gives "1.200 /
        // 3.000"; otherwise just the done count.
        string Pair(string done, string total) =>
            Get(counters, total)?.ValueKind == JsonValueKind.Number ? $"{Number(counters, done)} / {Number(counters, total)}" : Number(counters, done);
        (string Label, string Value)[] lines =
        [
            ("Odyle", Number(counters, "odyleTotal")),
            ("Pontos do Abismo hoje", Pair("dailyAbyssPointsEarned", "dailyAbyssPointsCap")),
            ("Entradas de masmorra", Number(counters, "dailyDungeonEntriesRemaining")),
            ("Tentativas de Pesadelo", Number(counters, "nightmareAttemptsRemaining")),
            ("Chaves do Festival Shugo", Number(counters, "shugoFestivalKeys")),
            ("Chaves de Invasão Dimensional", Number(counters, "dimensionalInvasionKeys")),
            ("Tentativas de Ascensão", Number(counters, "ascensionAttemptsRemaining")),
            ("Suprimentos urgentes", Pair("supplyUrgentCompleted", "supplyUrgentTotal")),
            ("Suprimentos semanais", Pair("supplyWeeklyCompleted", "supplyWeeklyTotal")),
            ("Tempo no Abismo", Get(counters, "abyssTimeRemainingMilliseconds") is { ValueKind: JsonValueKind.Number } left
                ? TimeSpan.FromMilliseconds(left.GetDouble()).ToString(@"hh\:mm\:ss") : "—"),
        ];
        // The heading is the character's name, or empty when there is no character object.
        return $"<h1>{Text(Get(home, "character") ?? default, "name")}</h1><table>" +
               string.Concat(lines.Select(line => $"<tr><td class=\"muted\">{Html(line.Label)}</td><td>{line.Value}</td></tr>")) +
               "</table>";
    }

    private static string Pets(JsonElement home)
    {
        // A pets value that is no object shows a waiting note instead of an empty table.
        if (Get(home, "pets") is not { ValueKind: JsonValueKind.Object } pets)
            return "<h1>Coleção de pets</h1><p class=\"muted\">Aguardando a coleção do personagem.</p>";
        return $"<h1>Pets {Number(pets, "collected")} / {Number(pets, "total")}</h1><table>" +
               string.Concat(Items(pets, "priorities").Select(pet =>
                   $"<tr><td>{Text(pet, "name")}</td><td class=\"muted\">nível {Text(pet, "level")}</td><td>faltam {Number(pet, "toNext")}</td></tr>")) +
               "</table>";
    }

    private static string Map(JsonElement pets)
    {
        var map = Get(pets, "map") ?? default;
        var camera = Get(pets, "camera") ?? default;
        // A known region object gives its name; otherwise the raw region key is shown.
        var region = Get(map, "region") is { ValueKind: JsonValueKind.Object } known ? Text(known, "name") : Text(map, "regionKey");
        // The position appears only when the camera has a numeric x; a missing y then shows as
        // "—".
        var position = Get(camera, "x")?.ValueKind == JsonValueKind.Number ? $"{Number(camera, "x")}, {Number(camera, "y")}" : "sem posição";
        // Only a JSON true marks a monster as pinned; any other value leaves the cell empty.
        return $"<h1>{region} · {position}</h1><table>" +
               string.Concat(Items(camera, "monsters").Select(monster =>
                   $"<tr><td>{Text(monster, "name")}</td><td>{Number(monster, "distanceMeters")} m</td>" +
                   $"<td class=\"muted\">{(Get(monster, "pinned")?.ValueKind == JsonValueKind.True ? "fixado" : "")}</td></tr>")) +
               "</table>";
    }

    private static string Status(JsonElement home)
    {
        var character = Get(home, "character") ?? default;
        // The character line is left out entirely when there is no character object.
        var who = character.ValueKind == JsonValueKind.Object
            ? $"<p>{Text(character, "name")} <span class=\"muted\">{Text(character, "className")} · nível {Text(character, "level")} · {Text(character, "server")}</span></p>"
            : "";
        return $"<h1>{Text(home, "status")}</h1>{who}";
    }

    /// <summary>
    /// A null state becomes a JSON null element, which Get treats like an object with no
    /// properties.
    /// </summary>
    private static JsonElement Read(object? state) => JsonSerializer.SerializeToElement(state, Json);

    private static JsonElement? Get(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// A missing or non-array property yields no items, so its table has no rows.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        Get(element, name) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    /// <summary>A string or number property, HTML-encoded; empty when missing.</summary>
    private static string Text(JsonElement element, string name) => Get(element, name) switch
    {
        { ValueKind: JsonValueKind.String } value => Html(value.GetString() ?? ""),
        { ValueKind: JsonValueKind.Number } value => value.GetRawText(),
        _ => ""
    };

    /// <summary>A number property rounded and grouped the Brazilian way; "—" when missing.</summary>
    private static string Number(JsonElement element, string name) =>
        Get(element, name) is { ValueKind: JsonValueKind.Number } value ? Math.Round(value.GetDouble()).ToString("N0", Brazil) : "—";

    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
