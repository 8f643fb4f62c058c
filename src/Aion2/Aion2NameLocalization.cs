using System.IO;
using System.Linq;
using System.Text.Json;

namespace AionDPS.Aion2;

public static class Aion2NameLocalization
{
    /// <summary>
    /// Each map is read from disk once, on its first lookup, and kept for the process lifetime. A
    /// file added or changed later is not seen until restart.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, string>> BossNames = new(() => Load("npcs", "boss_names_pt_br.json"));
    private static readonly Lazy<IReadOnlyDictionary<int, string>> PetNames = new(() => Load("pets", "pet_names_pt_br.json"));
    private static readonly Lazy<IReadOnlyDictionary<int, string>> MonsterNames = new(() => Load("pets", "monster_names_pt_br.json"));
    private static string _language = "pt";

    public static string Language
    {
        get => _language;
        // Null or blank input switches to English, so Portuguese is the default only until a value
        // is assigned.
        set => _language = string.IsNullOrWhiteSpace(value) ? "en" : value;
    }

    public static string BossName(int npcId, string englishFallback) =>
        Resolve(BossNames.Value, npcId, englishFallback);

    public static string PetName(int petId, string englishFallback) =>
        Resolve(PetNames.Value, petId, englishFallback);

    public static string MonsterName(int npcId, string englishFallback) =>
        Resolve(MonsterNames.Value, npcId, englishFallback);

    private static string Resolve(
        IReadOnlyDictionary<int, string> names,
        int id,
        string englishFallback)
    {
        return IsPortuguese() &&
               names.TryGetValue(id, out string? localized) &&
               IsUsable(localized)
            ? localized
            : englishFallback;
    }

    /// <summary>
    /// Matches "pt" and tags such as "pt-BR", but not "ptx" or "portuguese".
    /// </summary>
    private static bool IsPortuguese() =>
        _language.Equals("pt", StringComparison.OrdinalIgnoreCase) ||
        _language.StartsWith("pt-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A name with no letter at all, such as "???" or "123", counts as absent, so the English
    /// fallback is used.
    /// </summary>
    private static bool IsUsable(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Any(char.IsLetter);

    private static IReadOnlyDictionary<int, string> Load(string folder, string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", folder, fileName);
        try
        {
            // A missing or unreadable file yields an empty map, so every lookup of that kind falls
            // back to English.
            if (!File.Exists(path))
            {
                return new Dictionary<int, string>();
            }

            var json = File.ReadAllText(path);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var document = JsonSerializer.Deserialize<NameDocument>(json, options) ?? new NameDocument();
            return document.Names
                .Select(pair => new
                {
                    Parsed = int.TryParse(pair.Key, out var id),
                    Id = id,
                    Name = pair.Value?.Trim()
                })
                .Where(item =>
                    item.Parsed &&
                    item.Id > 0 &&
                    IsUsable(item.Name))
                .GroupBy(item => item.Id)
                .ToDictionary(group => group.Key, group => group.First().Name!);
        }
        catch (Exception exception) when (
            exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<int, string>();
        }
    }

    private sealed class NameDocument
    {
        public Dictionary<string, string> Names { get; set; } =
            new(StringComparer.Ordinal);
    }
}
