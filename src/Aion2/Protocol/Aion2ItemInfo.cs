using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Fields of one entry in the bundled item info catalog
/// (assets/aion2/items/item_info.json), keyed by item id, each
/// <c>["name","slot","grade","tier","itemLevel"]</c>.
/// </summary>
public sealed record Aion2ItemInfo(
    int Id,
    string Name,
    string Slot,
    int Grade,
    int Tier,
    int ItemLevel);

/// <summary>
/// Loader for assets/aion2/items/item_info.json. Expected schema:
/// { "&lt;itemId&gt;": ["name","slot",grade,tier,itemLevel], … } — each value is a
/// 5-element array (name, slot, grade, tier, itemLevel).
///
/// The bundled asset is optional: when missing or unparseable the catalog is
/// empty. Parsed once and cached.
/// </summary>
public static class Aion2ItemCatalog {
    private static readonly string FilePath = Path.Combine(
        AppContext.BaseDirectory, "assets", "aion2", "items", "item_info.json");

    private static IReadOnlyDictionary<int, Aion2ItemInfo>? _cache;

    /// <summary>Catalog in id → info, loaded on first call; empty when the asset is absent.</summary>
    public static IReadOnlyDictionary<int, Aion2ItemInfo> Load() {
        // After the first call the same dictionary is always returned, including an empty one, so
        // a missing or broken file is never re-read.
        if (_cache is not null) return _cache;
        var map = new Dictionary<int, Aion2ItemInfo>();
        try {
            if (File.Exists(FilePath)) {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                foreach (var kv in doc.RootElement.EnumerateObject()) {
                    // Keys that are not integers are skipped; "007" and "7" both map to id 7, and
                    // the later entry wins.
                    if (!int.TryParse(kv.Name, out var id)) continue;
                    // Values with fewer than five elements are skipped, and elements past the
                    // fifth are ignored.
                    if (kv.Value.GetArrayLength() < 5) continue;
                    map[id] = new Aion2ItemInfo(
                        Id:        id,
                        Name:      kv.Value[0].GetString() ?? id.ToString(),
                        Slot:      kv.Value[1].GetString() ?? "",
                        Grade:     kv.Value[2].GetInt32(),
                        Tier:      kv.Value[3].GetInt32(),
                        ItemLevel: kv.Value[4].GetInt32());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) {
            // Missing or malformed asset — no catalog, not an error.
        }
        // A non-array value or a non-number grade, tier or level throws and ends the parse, but
        // the entries read before it are kept and cached.
        _cache = map;
        return map;
    }

    /// <summary>Returns the info for <paramref name="itemId"/>, or null
    /// for unknown ids.</summary>
    public static Aion2ItemInfo? Find(int itemId) =>
        Load().GetValueOrDefault(itemId);
}
