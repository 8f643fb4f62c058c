/*
 * Fetches build lists, build details, a meta snapshot and an item lookup from web services, and
 * keeps each JSON response as a file in the user's application-data cache. A fresh copy is reused,
 * and a stale one is served when a refresh fails. Every one of these calls goes through
 * GetCachedAsync, which checks the cache, downloads, and writes through a temp file. Item icons
 * are downloaded once per icon name, at most four at a time. Character import calls the official
 * search, profile and equipment endpoints directly, with no caching, and reduces them to a
 * CharacterLoadout.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AionDPS.Builds;

public sealed class BuildServices
{
    /// <summary>
    /// Static and shared by every instance, so its headers are set once in the static constructor.
    /// When the 15-second timeout expires, the call fails with TaskCanceledException, which the
    /// cache fallback accepts.
    /// </summary>
    private static readonly HttpClient Http = new()
    { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Lets JSON property names bind to model properties regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Resolved once in the constructor and never ends in a slash, so request paths are appended
    /// with a leading "/".
    /// </summary>
    private readonly string _serviceBaseUrl;

    static BuildServices()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("A2-Overlay/0.1 (+https://dps-meter-project.example)");
        Http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Not created here; GetCachedAsync and the icon download create the folders just before
    /// writing.
    /// </summary>
    private readonly string _cacheDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay", "cache", "builds");

    public BuildServices(string? baseUrl = null)
    {
        _serviceBaseUrl = ServiceBaseUrl(baseUrl);
    }

    /// <summary>
    /// The program's web service without a trailing slash: the given address, else
    /// A2_SERVICE_BASE_URL, else baseUrl in assets/app/service.json. The account and upload
    /// clients read it the same way.
    /// </summary>
    internal static string ServiceBaseUrl(string? baseUrl = null) =>
        (baseUrl ?? Environment.GetEnvironmentVariable("A2_SERVICE_BASE_URL")
            ?? ReadConfiguredBaseUrl()).TrimEnd('/');

    /// <summary>
    /// Blank filters are left out of the query. For example, page 2 with class "Templar" and
    /// nothing else gives "page=2&amp;class=Templar", whose hash names the cache file, so each
    /// filter combination has its own five-minute entry.
    /// </summary>
    public async Task<ProviderResult<BuildListResponse>> GetBuildsAsync(
        string cls, string region, string tag, string search, int page, CancellationToken token)
    {
        var filters = new List<string> { $"page={page}" };
        AddFilter(filters, "class", cls);
        AddFilter(filters, "region", region);
        AddFilter(filters, "tag", tag);
        AddFilter(filters, "q", search);
        string suffix = string.Join('&', filters);
        var result = await GetCachedAsync<BuildListResponse>(_serviceBaseUrl + "/api/builds?" + suffix,
            "questlog-list-" + Safe(suffix) + ".json", TimeSpan.FromMinutes(5), token);
        // Um Worker cacheado também deve ser exibido como cache local do QuestLog.
        bool cached = result.FromCache || result.Data.Cached;
        // A warning sent by the service takes precedence over the local status text.
        string message = result.Data.Warning ?? (cached ? "Cache atualizado" : "Dados atualizados");
        return new ProviderResult<BuildListResponse>(result.Data, cached, message);
    }

    /// <summary>
    /// The id is escaped for the URL and hashed for the file name, so ids containing slashes or
    /// other unusual characters still map to one valid cache file.
    /// </summary>
    public async Task<ProviderResult<BuildDetail>> GetBuildAsync(string id, CancellationToken token)
    {
        var result = await GetCachedAsync<BuildDetail>(_serviceBaseUrl + "/api/builds/" + Uri.EscapeDataString(id),
            "questlog-detail-" + Safe(id) + ".json", TimeSpan.FromMinutes(15), token);
        bool cached = result.FromCache || result.Data.Cached;
        string message = result.Data.Warning ?? (cached ? "Detalhe em cache" : "Build carregada");
        return new ProviderResult<BuildDetail>(result.Data, cached, message);
    }

    /// <summary>
    /// Passes GetCachedAsync's result through unchanged, so its message is the generic cache text,
    /// with no Warning or Cached merge.
    /// </summary>
    public Task<ProviderResult<MetaResponse>> GetMetaAsync(CancellationToken token) =>
        GetCachedAsync<MetaResponse>("https://meta-source.example/api/meta-snapshot",
            "meta.json", TimeSpan.FromHours(24), token);

    /// <summary>Resolve ids de equipamentos/runas para caminhos físicos no cache local.
    /// A API fornece o ícone; o catálogo EN fornece o nome estável para gravação local.</summary>
    public async Task<IReadOnlyDictionary<int, string>> GetItemIconUrlsAsync(
        IEnumerable<int> itemIds, CancellationToken token)
    {
        // The lookup is cached for two days. If it cannot be downloaded and no cached copy exists,
        // the exception propagates to the caller.
        var lookup = await GetCachedAsync<ItemLookup>("https://item-catalog.example/data-en/lookup.json",
            "item-lookup-en.json", TimeSpan.FromDays(2), token);
        // Concurrent because the per-id lambdas write in parallel; it is copied into a plain
        // dictionary before returning.
        var result = new ConcurrentDictionary<int, string>();
        string iconDirectory = Path.Combine(_cacheDirectory, "icons");
        Directory.CreateDirectory(iconDirectory);
        // Caps icon work at four ids in flight.
        using var gate = new SemaphoreSlim(4);
        // Distinct means duplicate ids cause a single lookup and download.
        await Task.WhenAll(itemIds.Distinct().Select(async id =>
        {
            // The wait happens before the try, so a cancelled wait never releases a slot it did
            // not take.
            await gate.WaitAsync(token);
            try
            {
                // Each entry is an array whose second element is the icon name. Unknown ids, short
                // entries and blank names are skipped and left out of the result.
                if (!lookup.Data.Items.TryGetValue(id.ToString(), out var item)
                    || item.Length < 2 || string.IsNullOrWhiteSpace(item[1]))
                    return;
                // The file is named after a hash of the icon name, so ids that share an icon reuse
                // the same file.
                string localPath = Path.Combine(iconDirectory, Safe(item[1]) + ".png");
                if (!File.Exists(localPath))
                {
                    // O ícone oficial é baixado uma única vez e depois usado offline.
                    try
                    {
                        byte[] bytes = await Http.GetByteArrayAsync(
                            "https://assets.playnccdn.com/static-aion2-gamedata/resources/" + Uri.EscapeDataString(item[1]) + ".png", token);
                        // Written beside it and moved in, so a cut-off write never stands as the icon.
                        await File.WriteAllBytesAsync(localPath + ".tmp", bytes, token);
                        File.Move(localPath + ".tmp", localPath, true);
                    }
                    catch (Exception ex) when (ex is HttpRequestException
                        or IOException or TaskCanceledException) { return; }
                }
                // Reached only when the file already existed or was just written; failed downloads
                // return earlier and leave the id out.
                result[id] = localPath;
            }
            finally { gate.Release(); }
        }));
        return new Dictionary<int, string>(result);
    }

    /// <summary>
    /// The typed name is trimmed for both the search and the match. A failed request or a missing
    /// JSON property throws to the caller.
    /// </summary>
    public async Task<CharacterLoadout> ImportOfficialCharacterAsync(string name, string shard, CancellationToken token)
    {
        // A mesma URL do site oficial encontra o personagem; perfil e equipamento atual
        // saem da API da Plaync na região escolhida.
        string kw = Uri.EscapeDataString(name.Trim());
        string searchUrl = "https://api-search.plaync.com/aion2global/search/v2/character?" +
            "keyword=" + kw + "&page=1&size=20&localeInfo=pt-BR&region=" + Uri.EscapeDataString(shard);
        string searchJson = await Http.GetStringAsync(searchUrl, token);
        using var search = JsonDocument.Parse(searchJson);
        var list = search.RootElement.GetProperty("list").EnumerateArray().ToArray();
        // Tags are stripped from result names before the case-insensitive comparison, so
        // "<b>Ana</b>" matches "ana".
        var selected = list.FirstOrDefault(item =>
            StripMarkup(item.GetProperty("name").GetString() ?? "").Equals(name.Trim(),
                StringComparison.OrdinalIgnoreCase));
        // A default JsonElement reports Undefined, which means no exact match was found; the first
        // result is used instead, and an empty list throws.
        if (selected.ValueKind == JsonValueKind.Undefined) selected = list.FirstOrDefault();
        if (selected.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException("Personagem não encontrado na região selecionada.");

        string id = selected.GetProperty("characterId").GetString()
            ?? throw new InvalidOperationException("A API não retornou o identificador do personagem.");
        // characterId is read as a string and serverId as an integer; both go into the same query
        // for the profile and equipment calls.
        int serverId = selected.GetProperty("serverId").GetInt32();
        string args = $"lang=pt-BR&region={Uri.EscapeDataString(shard)}&characterId={id}&serverId={serverId}";
        string profileJson = await Http.GetStringAsync("https://aion2.plaync.com/api/character/info?" + args, token);
        using var profileDoc = JsonDocument.Parse(profileJson);
        string equipmentJson = await Http.GetStringAsync("https://aion2.plaync.com/api/character/equipment?" + args, token);
        using var equipmentDoc = JsonDocument.Parse(equipmentJson);
        var profile = profileDoc.RootElement.GetProperty("profile");
        var equipmentList = equipmentDoc.RootElement.GetProperty("equipment").GetProperty("equipmentList");
        // Duplicate gear ids collapse in the set.
        var gear = equipmentList.EnumerateArray().Select(item => item.GetProperty("id").GetInt32()).ToHashSet();
        // A API devolve todas as runas cadastradas; `equip=1` são as equipadas.
        var skills = equipmentDoc.RootElement.GetProperty("skill").GetProperty("skillList")
            .EnumerateArray().Where(item => item.TryGetProperty("equip", out var isEquipped) && isEquipped.GetInt32() == 1)
            .Select(item => item.GetProperty("id").GetInt32()).ToHashSet();
        // Falls back to the typed name when the profile has none, and converts the Portuguese
        // class name to its English form.
        return new CharacterLoadout(
            profile.GetProperty("characterName").GetString() ?? name,
            NormalizeClass(profile.GetProperty("className").GetString() ?? ""),
            profile.GetProperty("characterLevel").GetInt32(),
            profile.GetProperty("serverName").GetString() ?? "",
            gear, skills, "API oficial do AION 2");
    }

    /// <summary>
    /// BoardCount is 1 when a DaevanionBuildId is present and 0 otherwise; missing skills become an
    /// empty list.
    /// </summary>
    public static ParsedBuild Parse(BuildVariant variant) =>
        new(variant.Gear, variant.Skills ?? [], variant.DaevanionBuildId is null ? 0 : 1);

    /// <summary>
    /// A cache file written within the freshness window is returned without any network call. For
    /// example, a file written 3 minutes ago is reused under a 5-minute window.
    /// </summary>
    private async Task<ProviderResult<T>> GetCachedAsync<T>(
        string url, string cacheName, TimeSpan freshness, CancellationToken token)
    {
        string cachePath = Path.Combine(_cacheDirectory, cacheName);
        if (File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < freshness)
            return new ProviderResult<T>(Deserialize<T>(await File.ReadAllTextAsync(cachePath, token)), true, "Cache");

        try
        {
            string json = await Http.GetStringAsync(url, token);
            // Parsing happens before writing, so a response that cannot be deserialized never
            // replaces the cached copy.
            var data = Deserialize<T>(json);
            // Escrita atômica evita que uma interrupção por manutenção corrompa o cache.
            Directory.CreateDirectory(_cacheDirectory);
            string temp = cachePath + ".tmp";
            await File.WriteAllTextAsync(temp, json, token);
            // Replacing the file also resets its write time, which starts the freshness clock.
            File.Move(temp, cachePath, overwrite: true);
            return new ProviderResult<T>(data, false, "Dados atualizados");
        }
        catch (Exception ex) when (File.Exists(cachePath) &&
            ex is IOException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Used only when a cache file exists. The error text is appended so the caller can see
            // why stale data was returned.
            return new ProviderResult<T>(Deserialize<T>(await File.ReadAllTextAsync(cachePath, token)), true, "Cache antigo: " + ex.Message);
        }
    }

    /// <summary>
    /// JSON that deserializes to null, such as the literal null, becomes InvalidDataException
    /// rather than a null result.
    /// </summary>
    private static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Json) ??
        throw new InvalidDataException("Resposta vazia da fonte de builds.");

    /// <summary>
    /// Values are URL-escaped, and null or whitespace values add nothing.
    /// </summary>
    private static void AddFilter(List<string> filters, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            filters.Add(key + "=" + Uri.EscapeDataString(value));
    }

    /// <summary>
    /// Keeps the first 16 hex digits of the SHA-256 of the UTF-8 text, so the same input always
    /// maps to the same file name.
    /// </summary>
    private static string Safe(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();

    /// <summary>
    /// Returns the built-in default when the file is missing, has no baseUrl, is not valid JSON, or
    /// holds a value that is not an absolute URI. AbsoluteUri can add a trailing slash to a bare
    /// host, and ServiceBaseUrl trims it.
    /// </summary>
    private static string ReadConfiguredBaseUrl()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "assets", "app", "service.json");
        if (!File.Exists(path)) return "https://build-service.example";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            string? value = document.RootElement.TryGetProperty("baseUrl", out var configured)
                ? configured.GetString()
                : null;
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                ? uri.AbsoluteUri
                : "https://build-service.example";
        }
        catch (JsonException) { return "https://build-service.example"; }
    }

    /// <summary>
    /// Removes every run between angle brackets, leaving only the text.
    /// </summary>
    private static string StripMarkup(string value) => Regex.Replace(value, "<[^>]+>", "");

    /// <summary>
    /// Matching is case-insensitive after trimming, and both accented and unaccented spellings are
    /// accepted. Unknown names come back as the original, untrimmed input.
    /// </summary>
    public static string NormalizeClass(string value) => value.Trim().ToLowerInvariant() switch
    {
        "gladiador" => "Gladiator",
        "templário" or "templario" => "Templar",
        "assassino" => "Assassin",
        "patrulheiro" => "Ranger",
        "feiticeiro" => "Sorcerer",
        "espiritualista" => "Spiritmaster",
        "elementalista" => "Elementalist",
        "clérigo" or "clerigo" => "Cleric",
        "encantador" => "Chanter",
        _ => value,
    };
}
