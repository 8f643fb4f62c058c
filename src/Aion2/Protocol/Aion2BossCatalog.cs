/*
 * Looks up boss data by NPC id, boss name or dungeon id, and decides whether a kill ends its
 * instance. Every query first goes through Load, which reads boss_npcs.json once and keeps the
 * result in _cache for the rest of the process. A boss completes a run if the fixed
 * FinalBossByInstance table names it for its instance. Failing that, it also completes the run if
 * it is the only distinctly named catalog boss in the active dungeon. CompletionText then builds
 * the Portuguese announcement from the record's content type and instance.
 */
using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Protocol;

public static class Aion2BossCatalog
{
    /// <summary>
    /// Maps instance name to the boss whose kill ends it, with case-insensitive keys, and is
    /// consulted only by IsFinalBoss.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FinalBossByInstance =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Krao Cave"] = "Ultimate Berk",
            ["Draupnir"] = "Transcendent Bakarma",
            ["Urugugu Canyon"] = "Divine Auldor",
            ["Vakron Sky Island"] = "Vakron",
            ["Ferocious Horn Den"] = "Ferocious Horn Nuakum",
            ["Dying Dramata's Nest"] = "Decaying Durvati",
            ["Cradle of Nihility"] = "Solemn Valkan",
            ["Hall of Illusion"] = "Nathara",
            ["Citadel of the Fallen Daeva"] = "Basilus the False",
            ["Submerged Life Temple"] = "Singing Ellyde",
            ["Abyssal Horn Den"] = "Gargaum",
            ["Mirror of Scarlet Desire"] = "Kromede's Desolation",
            ["Corroded Decontamination Facility"] = "Terminator Bargott",
            ["Depository of Fates"] = "Claudia",
            ["Tyrant's Hideout"] = "Menoch",
            ["Nightmare Altar"] = "Divided Aponos",
            ["Sanctum of Loathing"] = "Watchful Raptor Dodori",
            ["Fire Temple"] = "Kromede's Desire",
            ["Chalice of Muspel"] = "Kaldrix",
            ["Shattered Arkanis"] = "Talisra of the Void",
            ["Abyssal Forge: Ludra"] = "Eternal Ludra"
        };

    private static readonly string FilePath = Path.Combine(
        AppContext.BaseDirectory,
        "assets",
        "aion2",
        "npcs",
        "boss_npcs.json");

    /// <summary>
    /// Null until the first Load. After that it holds the parsed map, even when that map is empty
    /// or was cut short by a read or parse error, so the file is never read again.
    /// </summary>
    private static IReadOnlyDictionary<int, BossInfo>? _cache;

    public static BossInfo? Find(int npcId) => Load().GetValueOrDefault(npcId);

    /// <summary>
    /// Scans every entry, and when several NPC ids share a name it returns whichever the dictionary
    /// enumerates first.
    /// </summary>
    public static BossInfo? FindByBossName(string bossName)
    {
        return Load().Values.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, bossName, StringComparison.OrdinalIgnoreCase));
    }

    public static string? InstanceForBossName(string bossName) =>
        FindByBossName(bossName)?.Instance;

    public static (string Instance, string TypeDisplay)? FindInstanceByDungeonId(int dungeonId)
    {
        // Returns the first entry carrying this dungeon id, so its instance and display type stand
        // for the whole dungeon.
        var info = Load().Values.FirstOrDefault(candidate => candidate.DungeonId == dungeonId);
        return info is null ? null : (info.Instance, info.ContentTypeDisplay);
    }

    /// <summary>
    /// An empty instance short-circuits to false before the table lookup.
    /// </summary>
    public static bool IsFinalBoss(BossInfo info) =>
        info.Instance.Length > 0 &&
        FinalBossByInstance.TryGetValue(info.Instance, out var finalBoss) &&
        string.Equals(info.Name, finalBoss, StringComparison.OrdinalIgnoreCase);

    public static bool IsCompletionBoss(BossInfo info, int? activeDungeonId)
    {
        if (IsFinalBoss(info))
            return true;

        // Without a positive active dungeon id, or when the boss belongs to another dungeon, the
        // single-boss rule cannot apply.
        if (!activeDungeonId.HasValue || activeDungeonId.Value <= 0 || info.DungeonId != activeDungeonId.Value)
            return false;

        // Take(2) stops once a second distinct name appears, which is enough to tell one boss from
        // several. For example, entries named "Orc" and "orc" in dungeon 5 collapse to one name,
        // so killing "Orc" there completes the run.
        var catalogBossNames = Load().Values
            .Where(candidate => candidate.DungeonId == activeDungeonId.Value && candidate.Name.Length > 0)
            .Select(candidate => candidate.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray();
        return catalogBossNames.Length == 1 &&
            string.Equals(catalogBossNames[0], info.Name, StringComparison.OrdinalIgnoreCase);
    }

    public static string CompletionText(BossInfo info)
    {
        var type = info.ContentType.ToLowerInvariant();
        // Chooses the Portuguese ending that agrees with the grammatical gender of the type word.
        var finished = type is "sanctuary" or "ascension" ? "finalizado!" : "finalizada!";
        return $"{info.ContentTypeDisplay} {info.Instance} {finished}";
    }

    private static IReadOnlyDictionary<int, BossInfo> Load()
    {
        if (_cache is not null)
            return _cache;

        var result = new Dictionary<int, BossInfo>();
        try
        {
            // A missing file caches an empty map, so every lookup then returns null or false.
            if (!File.Exists(FilePath))
                return _cache = result;

            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            foreach (var property in document.RootElement.GetProperty("bosses").EnumerateObject())
            {
                // JSON keys are the NPC ids, and keys that are not integers are skipped.
                if (!int.TryParse(property.Name, out var npcId))
                    continue;
                // A missing "instance" or "name" throws KeyNotFoundException, which is caught
                // below, leaving only the entries parsed before it.
                var instance = property.Value.GetProperty("instance").GetString() ?? "";
                // An explicit null type becomes "instance", while an absent one is inferred from
                // the instance name.
                var type = property.Value.TryGetProperty("type", out var typeElement)
                    ? typeElement.GetString() ?? "instance"
                    : InferContentType(instance);
                // A missing or non-integer dungeonId becomes 0, which never matches the positive
                // active id IsCompletionBoss requires.
                var dungeonId = property.Value.TryGetProperty("dungeonId", out var dungeonIdElement) &&
                    dungeonIdElement.TryGetInt32(out var parsedDungeonId)
                        ? parsedDungeonId
                        : 0;
                // A zero, negative or non-integer enrage value is stored as null.
                var enrageSeconds = property.Value.TryGetProperty("enrageSeconds", out var enrageElement) &&
                    enrageElement.TryGetInt32(out var parsedEnrage) &&
                    parsedEnrage > 0
                        ? parsedEnrage
                        : (int?)null;
                // If an id repeats, the later entry overwrites the earlier one.
                result[npcId] = new BossInfo(
                    npcId,
                    property.Value.GetProperty("name").GetString() ?? "",
                    instance,
                    type,
                    dungeonId,
                    enrageSeconds);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }

        _cache = result;
        return result;
    }

    /// <summary>
    /// Used only when an entry has no "type" field. The match is exact and case-sensitive, and
    /// unknown names fall back to "instance".
    /// </summary>
    private static string InferContentType(string instance) =>
        instance switch
        {
            "Krao Cave" or "Draupnir" or "Urugugu Canyon" or
            "Vakron Sky Island" or "Dying Dramata's Nest" or
            "Cradle of Nihility" or "Hall of Illusion" or
            "Citadel of the Fallen Daeva" => "expedition",
            "Ferocious Horn Den" => "raid",
            "Abyssal Horn Den" or "Submerged Life Temple" or
            "Mirror of Scarlet Desire" => "transcendence",
            "Corroded Decontamination Facility" => "sanctuary",
            "Tyrant's Hideout" or "Depository of Fates" or
            "Sanctum of Loathing" or "Nightmare Altar" => "ascension",
            _ => "instance"
        };

    public sealed record BossInfo(
        int NpcId,
        string Name,
        string Instance,
        string ContentType,
        int DungeonId,
        int? EnrageSeconds = null)
    {
        public string DisplayName => Aion2NameLocalization.BossName(NpcId, Name);

        /// <summary>
        /// Lower-cases the type first, so "Raid" and "raid" both map to the same label.
        /// </summary>
        public string ContentTypeDisplay => ContentType.ToLowerInvariant() switch
        {
            "expedition" => "Expedição",
            "raid" => "Raid",
            "transcendence" => "Transcendência",
            "sanctuary" => "Santuário",
            "ascension" => "Rito da Ascensão",
            _ => "Instância"
        };
    }
}
