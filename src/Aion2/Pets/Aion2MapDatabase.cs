using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Pets;

/// <summary>
/// Map layers (categories, templates and points) per region, read from
/// assets/aion2/maps/&lt;region&gt;.json by <see cref="RefreshAsync"/>, and the map payload the
/// launcher draws: the region, its tile route, the player's fix, the radar's pet monsters and the
/// layer's points in map pixels.
/// </summary>
public sealed class Aion2MapDatabase
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Aion2MapLayer> _layers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reloads the region's layer from disk. A missing file drops the layer; an unreadable or
    /// malformed one keeps the layer loaded before.
    /// </summary>
    public async Task RefreshAsync(string regionKey)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "maps", $"{regionKey}.json");
        try
        {
            if (!File.Exists(path))
            {
                lock (_gate) _layers.Remove(regionKey);
                return;
            }
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false));
            var root = document.RootElement;
            // Clone keeps the elements valid after the document is disposed.
            var layer = new Aion2MapLayer(
                regionKey,
                Section(root, "categories"),
                Section(root, "templates"),
                Section(root, "points"),
                DateTime.UtcNow);
            lock (_gate) _layers[regionKey] = layer;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The launcher's map payload for <paramref name="regionKey"/> (or, when that key is unknown,
    /// the region of <paramref name="mapId"/>). The fix and monsters are placed only while the
    /// player is on that region's map; the asset route is always sent.
    /// </summary>
    public object LauncherState(
        string regionKey,
        uint? mapId,
        double? x,
        double? y,
        DateTime? fixAtUtc,
        IReadOnlyList<PetRadarMonster>? monsters,
        string assetRouteBase)
    {
        var region = PetMapCatalog.All.FirstOrDefault(item => string.Equals(item.Key, regionKey, StringComparison.OrdinalIgnoreCase))
            ?? PetMapCatalog.Find(mapId);
        Aion2MapLayer? layer = null;
        if (region is not null)
            lock (_gate) layer = _layers.GetValueOrDefault(region.Key);
        var onRegion = region is not null && PetMapCatalog.Find(mapId)?.Key == region.Key;
        Aion2KnownMonsterPoint? player = null;
        if (onRegion && x is { } worldX && y is { } worldY)
            player = Project(region!, "player", worldX, worldY);
        var points = onRegion
            ? (monsters ?? []).Select(monster => Project(region!, monster.Name, monster.X, monster.Y)).OfType<Aion2KnownMonsterPoint>().ToArray()
            : [];
        // The layer's points belong to the region whatever map the player is on; each is named
        // from its template.
        var templateNames = layer?.Templates.EnumerateArray()
            .ToLookup(template => template.GetProperty("id").GetInt64(), template => template.GetProperty("name").GetString() ?? "");
        var layerPoints = region is null || layer is null ? [] : layer.Points.EnumerateArray()
            .Select(point => Project(region, templateNames![point.GetProperty("template").GetInt64()].FirstOrDefault() ?? "",
                point.GetProperty("x").GetDouble(), point.GetProperty("y").GetDouble()))
            .OfType<Aion2KnownMonsterPoint>().ToArray();
        return new
        {
            assetRouteBase,
            regionKey = region?.Key ?? regionKey,
            regions = PetMapCatalog.All.Select(item => new { key = item.Key, name = item.Name, faction = item.Faction }).ToArray(),
            region = region is null ? null : new
            {
                key = region.Key,
                name = region.Name,
                faction = region.Faction,
                mapWidth = region.MapWidth,
                mapHeight = region.MapHeight,
                tileSet = region.TileSet,
                nativeGrid = region.NativeGrid,
                maxZoom = region.MaxZoom,
                tileRoute = $"{assetRouteBase.TrimEnd('/')}/maps/{Uri.EscapeDataString(region.TileSet)}"
            },
            mapId,
            player,
            fixAtUtc = onRegion ? fixAtUtc : null,
            monsters = points,
            layer = layer is null ? null : new
            {
                categories = layer.Categories,
                templates = layer.Templates,
                points = layerPoints,
                loadedAtUtc = layer.LoadedAtUtc
            }
        };
    }

    private static JsonElement Section(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) ? value.Clone() : JsonSerializer.SerializeToElement(Array.Empty<object>());

    /// <summary>World position to map pixels at the region's full size; null when off the map.</summary>
    private static Aion2KnownMonsterPoint? Project(PetMapRegion region, string name, double worldX, double worldY) =>
        PetMapCatalog.TryProject(region, region.MapWidth, region.MapHeight, worldX, worldY, out var mapX, out var mapY)
            ? new Aion2KnownMonsterPoint(name, mapX, mapY, region.MapWidth, region.MapHeight)
            : null;
}
