/*
 * Resolves a character name on the official AION2 search service, then reduces its equipment and
 * info payloads to id-to-icon-URL maps for items, skills and requested boards. FetchAsync checks a
 * case-insensitive cache keyed by trimmed name and server id, waits on a per-key semaphore and
 * rechecks the cache. It then calls FindCharacterIdAsync and GetJsonAsync twice on one shared
 * HttpClient. The JSON helpers match property names ignoring case, and an icon link is kept only
 * after OfficialIcon normalises it.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Fetches supplemental character artwork from the official AION2 character search/detail
/// API. Supplemental means every call degrades to null when the name, endpoint, schema,
/// or network fails.
/// </summary>
public static partial class Aion2OfficialArtworkClient
{
    /// <summary>
    /// A null Artwork is a cached miss, so a failed lookup also suppresses repeat requests until
    /// the entry ages out.
    /// </summary>
    private sealed record CacheEntry(
        DateTime StoredAtUtc,
        Aion2OfficialCharacterArtwork? Artwork);

    private static readonly HttpClient Http = CreateClient();
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One single-slot semaphore per cache key, created on first use.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    private const string SearchBase = "https://api-search.plaync.com";

    public static async Task<Aion2OfficialCharacterArtwork?> FetchAsync(
        string characterName,
        int serverId,
        IReadOnlyCollection<int> boardIds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(characterName) || serverId <= 0) return null;
        var region = Aion2Servers.RegionCodeOf(serverId);
        if (region is null) return null;

        // Example: " Alice " on server 1001 gives "Alice:1001", which "alice:1001" also hits
        // because both dictionaries ignore case.
        var key = $"{characterName.Trim()}:{serverId}";
        if (Cache.TryGetValue(key, out var cached) &&
            DateTime.UtcNow - cached.StoredAtUtc < TimeSpan.FromMinutes(30)) return cached.Artwork;
        // Serialize fetches per character so rapid overlay refreshes share one
        // request instead of racing duplicates in flight.
        var gate = Gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate so callers queued behind an in-flight fetch reuse its
            // stored result instead of sending another request.
            if (Cache.TryGetValue(key, out cached) &&
                DateTime.UtcNow - cached.StoredAtUtc < TimeSpan.FromMinutes(30)) return cached.Artwork;

            var name = characterName.Trim();
            var characterId = await FindCharacterIdAsync(name, serverId, region, cancellationToken)
                .ConfigureAwait(false);
            if (characterId is null)
            {
                // No exact name match is cached as a miss for the full 30 minutes.
                Cache[key] = new CacheEntry(DateTime.UtcNow, null);
                return null;
            }

            // The id is escaped again because FindCharacterIdAsync unescapes it. This one payload
            // feeds both the item and skill maps.
            using var equipment = await GetJsonAsync(
                $"/api/character/equipment?lang=en-US&characterId={Uri.EscapeDataString(characterId)}&serverId={serverId}&region={region}",
                cancellationToken).ConfigureAwait(false);
            var items = ReadIconMap(equipment.RootElement, "equipment", "equipmentList");
            var skills = ReadIconMap(equipment.RootElement, "skill", "skillList");

            using var detail = await GetJsonAsync(
                $"/api/character/info?lang=en-US&characterId={Uri.EscapeDataString(characterId)}&serverId={serverId}&region={region}",
                cancellationToken).ConfigureAwait(false);
            var boards = ReadBoardIconMap(detail.RootElement, boardIds);
            var artwork = new Aion2OfficialCharacterArtwork(items, skills, boards);
            Cache[key] = new CacheEntry(DateTime.UtcNow, artwork);
            return artwork;
        }
        catch (HttpRequestException)
        {
            // Backdated 27 minutes so the miss stays fresh for only 3 of the 30. A transport error
            // at minute 0 is retried from minute 3, while a not-found result is retried only from
            // minute 30.
            Cache[key] = new CacheEntry(DateTime.UtcNow - TimeSpan.FromMinutes(27), null);
            return null;
        }
        catch (JsonException)
        {
            Cache[key] = new CacheEntry(DateTime.UtcNow - TimeSpan.FromMinutes(27), null);
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // An HttpClient timeout arrives as TaskCanceledException while the caller's token is
            // still live. It returns null and caches nothing, so the next call retries.
            // Cancellation by the caller is not caught and propagates.
            return null;
        }
        finally
        {
            // Runs on every exit once WaitAsync has succeeded, including uncaught exceptions, so
            // callers queued on this key can proceed.
            gate.Release();
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            BaseAddress = new Uri("https://aion2.plaync.com"),
            Timeout = TimeSpan.FromSeconds(8)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 A2Overlay/0.5");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        client.DefaultRequestHeaders.Referrer =
            new Uri("https://aion2.plaync.com/en-us/characters/index");
        return client;
    }

    /// <summary>
    /// Tries the en-US locale, then pt-BR, and returns the id of the first row whose tag-stripped
    /// name equals the name ignoring case. An HTTP or JSON error in one locale only moves on to the
    /// next; null means no locale matched.
    /// </summary>
    internal static async Task<string?> FindCharacterIdAsync(
        string name, int serverId, string region, CancellationToken cancellationToken)
    {
        foreach (var locale in new[] { "en-US", "pt-BR" })
        {
            try
            {
                using var doc = await GetJsonAsync(
                    $"{SearchBase}/aion2global/search/v2/character?keyword={Uri.EscapeDataString(name)}&serverId={serverId}&page=1&size=40&region={region}&localeInfo={locale}",
                    cancellationToken).ConfigureAwait(false);
                if (!TryProperty(doc.RootElement, "list", out var rows) ||
                    rows.ValueKind != JsonValueKind.Array) continue;
                foreach (var row in rows.EnumerateArray())
                {
                    // Tags are stripped first, so "<b>Alice</b>" matches "Alice".
                    var rowName = HtmlTags().Replace(String(row, "name") ?? "", "");
                    if (!rowName.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryProperty(row, "characterId", out var id)) continue;
                    var raw = id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText();
                    // The first matching row ends the search even when its id is blank, returning
                    // null without trying later locales.
                    return string.IsNullOrWhiteSpace(raw) ? null : Uri.UnescapeDataString(raw);
                }
            }
            catch (HttpRequestException) { }
            catch (JsonException) { }
        }
        return null;
    }

    internal static async Task<JsonDocument> GetJsonAsync(
        string path, CancellationToken cancellationToken)
    {
        // Non-success status codes throw HttpRequestException, the exception that FetchAsync and
        // FindCharacterIdAsync handle.
        using var response = await Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    private static Dictionary<int, string> ReadIconMap(
        JsonElement root, string groupName, string listName)
    {
        var result = new Dictionary<int, string>();
        // The list is read inside the group object when that property exists, else from the root.
        // Both {"equipment":{"equipmentList":[...]}} and {"equipmentList":[...]} work, but a group
        // without the list gives an empty map.
        var list = root;
        if (TryProperty(root, groupName, out var group)) list = group;
        if (!TryProperty(list, listName, out list) || list.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var item in list.EnumerateArray())
        {
            var id = Integer(item, "id");
            var icon = DirectOfficialIcon(item);
            // Rows with a missing or non-positive id, or with no accepted icon, are dropped; a
            // repeated id keeps the last icon.
            if (id > 0 && icon is not null) result[id] = icon;
        }
        return result;
    }

    internal static Dictionary<int, string> ReadBoardIconMap(
        JsonElement root, IReadOnlyCollection<int> boardIds)
    {
        var wanted = boardIds.Where(id => id > 0).ToHashSet();
        return ReadIconMap(root, "daevanion", "boardList")
            .Where(entry => wanted.Contains(entry.Key))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
    }

    /// <summary>
    /// Direct icon, iconUrl and imageUrl fields are tried before the same fields inside board,
    /// detail and info objects; the first accepted value wins.
    /// </summary>
    private static string? DirectOfficialIcon(JsonElement element)
    {
        foreach (var name in new[] { "icon", "iconUrl", "imageUrl" })
            if (OfficialIcon(String(element, name)) is { } icon) return icon;

        foreach (var name in new[] { "board", "detail", "info" })
        {
            if (!TryProperty(element, name, out var nested) ||
                nested.ValueKind != JsonValueKind.Object) continue;
            foreach (var field in new[] { "icon", "iconUrl", "imageUrl" })
                if (OfficialIcon(String(nested, field)) is { } icon) return icon;
        }
        return null;
    }

    /// <summary>
    /// Accepts an absolute https URL whose host ends with the CDN suffix. A path starting with "/"
    /// is appended to the asset host. A bare .png or .webp name such as "a b.png" becomes the
    /// resources path plus "a%20b.png". Anything else, including http links and paths with folders,
    /// gives null.
    /// </summary>
    private static string? OfficialIcon(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute))
        {
            return absolute.Scheme == Uri.UriSchemeHttps &&
                   absolute.Host.EndsWith("playnccdn.com", StringComparison.OrdinalIgnoreCase)
                ? absolute.AbsoluteUri
                : null;
        }
        if (raw.StartsWith('/'))
            return "https://assets.playnccdn.com" + raw;
        if (!raw.Contains('/') &&
            (raw.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
             raw.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)))
        {
            return "https://assets.playnccdn.com/static-aion2-gamedata/resources/" + Uri.EscapeDataString(raw);
        }
        return null;
    }

    /// <summary>
    /// Accepts only numbers or numeric strings; anything else, out-of-range values included, gives
    /// 0, which ReadIconMap treats as missing.
    /// </summary>
    private static int Integer(JsonElement element, string name)
    {
        if (!TryProperty(element, name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number)
            ? number
            : 0;
    }

    private static string? String(JsonElement element, string name)
    {
        return TryProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// The first property matching ignoring case wins; a non-object element never matches.
    /// </summary>
    private static bool TryProperty(
        JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
        }
        value = default;
        return false;
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlTags();
}
