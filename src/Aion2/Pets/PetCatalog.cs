/*
 * Loads two JSON asset files from the application's base directory once, on first use, and exposes
 * them as read-only lookups keyed by integer id: pet entries from pets.json and monster source
 * entries from monsters.json. A third lazy index groups those sources by the pet they yield. A
 * missing file, or an I/O, JSON or access error, yields an empty lookup instead of an exception.
 */
using System.Text.Json;
using System.IO;

namespace AionDPS.Aion2.Pets;

public static class PetCatalog
{
    /// <summary>
    /// Shape of pets.json: a root object whose Pets array is matched case-insensitively; when the
    /// array is absent the empty list stays.
    /// </summary>
    private sealed class CatalogDocument
    {
        public List<PetCatalogEntry> Pets { get; set; } = [];
    }
    private sealed class SourceDocument
    {
        public List<PetSourceEntry> Monsters { get; set; } = [];
    }

    /// <summary>
    /// Each Lazy runs its loader at most once per process, on the first read of Value, so later
    /// changes to the files are not seen.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, PetCatalogEntry>> Entries = new(LoadCore);
    private static readonly Lazy<IReadOnlyDictionary<int, PetSourceEntry>> Sources = new(LoadSources);
    /// <summary>
    /// Built from Sources, so reading it also triggers loading monsters.json. Example: sources for
    /// pet 7 at levels 30 and 12 come back as [level 12, level 30], and equal levels fall back to
    /// name order.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, PetSourceEntry[]>> SourcesByPet = new(() => Sources.Value.Values
        .Where(source => source.PetId > 0)
        .GroupBy(source => source.PetId)
        .ToDictionary(group => group.Key, group => group.OrderBy(source => source.Level).ThenBy(source => source.Name).ToArray()));

    public static IReadOnlyDictionary<int, PetCatalogEntry> All => Entries.Value;
    public static IReadOnlyDictionary<int, PetSourceEntry> AllSources => Sources.Value;

    /// <summary>
    /// True only for a catalog pet whose Genus equals "Special" ignoring case; unknown ids give
    /// false.
    /// </summary>
    public static bool IsCharacterSpecific(int petId)
        => All.TryGetValue(petId, out var pet) && string.Equals(pet.Genus, "Special", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unknown pet ids get an empty list, never null.
    /// </summary>
    public static IReadOnlyList<PetSourceEntry> SourcesFor(int petId)
        => SourcesByPet.Value.TryGetValue(petId, out var sources) ? sources : [];
    /// <summary>
    /// Dungeon membership wins over the id range: a source with any DungeonIds is "rift" whatever
    /// its Id. Otherwise ids from 2,600,000 up to but not including 2,700,000 are "abyss", so
    /// 2,650,000 gives "abyss" and 2,700,000 gives "world".
    /// </summary>
    public static string SourceCategory(PetSourceEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.DungeonIds.Length > 0) return "rift";
        return source.Id is >= 2_600_000 and < 2_700_000 ? "abyss" : "world";
    }

    private static IReadOnlyDictionary<int, PetCatalogEntry> LoadCore()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "pets", "pets.json");
        try
        {
            if (!File.Exists(path)) return new Dictionary<int, PetCatalogEntry>();
            var document = JsonSerializer.Deserialize<CatalogDocument>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new CatalogDocument();
            // Entries with a non-positive Id or a blank Name are dropped, and for a repeated id
            // the first in file order wins, which also keeps ToDictionary from throwing on
            // duplicate keys.
            return document.Pets
                .Where(pet => pet.Id > 0 && !string.IsNullOrWhiteSpace(pet.Name))
                .GroupBy(pet => pet.Id)
                .Select(group => group.First())
                .ToDictionary(pet => pet.Id);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are swallowed; any other exception leaves the
            // factory and the Lazy rethrows it on every later access.
            return new Dictionary<int, PetCatalogEntry>();
        }
    }
    private static IReadOnlyDictionary<int, PetSourceEntry> LoadSources()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "pets", "monsters.json");
        try
        {
            if (!File.Exists(path)) return new Dictionary<int, PetSourceEntry>();
            var document = JsonSerializer.Deserialize<SourceDocument>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new SourceDocument();
            // Same filtering and first-wins dedup as LoadCore, except that a source must also name
            // a pet (PetId > 0) to be kept.
            return document.Monsters
                .Where(source => source.Id > 0 && source.PetId > 0 && !string.IsNullOrWhiteSpace(source.Name))
                .GroupBy(source => source.Id)
                .Select(group => group.First())
                .ToDictionary(source => source.Id);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<int, PetSourceEntry>();
        }
    }
}
