using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Fields of one entry in the bundled item info catalog
/// (assets/aion2/items/item_info.json), keyed by item id, each
/// <c>["name","slot","grade","tier","itemLevel","category","icon"]</c>; category and icon may be
/// left out.
/// </summary>
public sealed record Aion2ItemInfo(
    int Id,
    string Name,
    string Slot,
    int Grade,
    int Tier,
    int ItemLevel,
    int Category = 0,
    string? Icon = null)
{
    /// <summary>The icon file under assets/aion2/items/icons/, or null when none is shipped.</summary>
    public string? IconLocalPath => string.IsNullOrWhiteSpace(Icon)
        ? null
        : Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "items", "icons", Path.GetFileName(Icon)) is var path && File.Exists(path)
            ? path
            : null;
}

/// <summary>
/// Loader for assets/aion2/items/item_info.json. Expected schema:
/// { "&lt;itemId&gt;": ["name","slot",grade,tier,itemLevel,category,"icon"], … } — each value is
/// an array of at least 5 elements (name, slot, grade, tier, itemLevel), then optionally the
/// category and the icon file name.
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
                    // Values with fewer than five elements are skipped; category and icon are read
                    // when present, and elements past the seventh are ignored.
                    if (kv.Value.GetArrayLength() < 5) continue;
                    map[id] = new Aion2ItemInfo(
                        Id:        id,
                        Name:      kv.Value[0].GetString() ?? id.ToString(),
                        Slot:      kv.Value[1].GetString() ?? "",
                        Grade:     kv.Value[2].GetInt32(),
                        Tier:      kv.Value[3].GetInt32(),
                        ItemLevel: kv.Value[4].GetInt32(),
                        Category:  kv.Value.GetArrayLength() > 5 ? kv.Value[5].GetInt32() : 0,
                        Icon:      kv.Value.GetArrayLength() > 6 ? kv.Value[6].GetString() : null);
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

    /// <summary>Equipment slot index to its Portuguese name; unknown indexes read "Espaço &lt;n&gt;".</summary>
    public static string SlotName(int slotIndex) => slotIndex switch {
        1 => "Arma",
        2 => "Secundária",
        3 => "Capacete",
        4 => "Ombros",
        5 => "Peitoral",
        6 => "Calças",
        7 => "Luvas",
        8 => "Botas",
        9 => "Colar",
        10 or 11 => "Brinco",
        12 or 13 => "Anel",
        14 => "Pulseira",
        15 => "Cinto",
        16 => "Capa",
        _ => $"Espaço {slotIndex}"
    };

    /// <summary>Item grade in Portuguese, from 1 (common) up; others read "Grau &lt;n&gt;".</summary>
    public static string GradeName(int grade) => grade switch {
        1 => "Comum",
        2 => "Incomum",
        3 => "Raro",
        4 => "Heroico",
        5 => "Lendário",
        6 => "Mítico",
        _ => $"Grau {grade}"
    };

    /// <summary>Item category in Portuguese; unknown categories read "Categoria &lt;n&gt;".</summary>
    public static string CategoryName(int category) => category switch {
        1 => "Arma",
        2 => "Armadura",
        3 => "Acessório",
        4 => "Asas",
        _ => $"Categoria {category}"
    };
}
