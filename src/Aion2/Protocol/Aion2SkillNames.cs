using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Skill names and buff ids from assets/aion2/skills/skill_names.json, read once; a missing or
/// broken file leaves both empty. Also maps a character's class code to its class name.
/// </summary>
public static class Aion2SkillNames
{
    /// <summary>Class id (class code / 4) to the class names ClassCatalog knows.</summary>
    private static readonly IReadOnlyDictionary<int, string> Classes = new Dictionary<int, string>
    {
        [1] = "Gladiator",
        [2] = "Templar",
        [3] = "Assassin",
        [4] = "Ranger",
        [5] = "Sorcerer",
        [6] = "Spiritmaster",
        [7] = "Cleric",
        [8] = "Chanter",
    };

    private static readonly Lazy<SkillDocument> Document = new(Read);

    /// <summary>Skill id to name; empty when the asset is absent.</summary>
    public static IReadOnlyDictionary<int, string> Load() => Document.Value.Names;

    /// <summary>
    /// The exact id's name, else the name of its base skill (the id rounded down to 10000, as the
    /// levels of one skill share it), else the id itself.
    /// </summary>
    public static string NameOf(int skillId, IReadOnlyDictionary<int, string> names) =>
        names.GetValueOrDefault(skillId) ?? names.GetValueOrDefault(skillId - skillId % 10_000) ?? skillId.ToString();

    /// <summary>True for an effect whose base skill is listed as a buff.</summary>
    public static bool IsBuffEffect(int skillId) => Document.Value.Buffs.Contains(skillId - skillId % 10_000);

    /// <summary>The combat rows' auto-attack placeholder shows in Portuguese; other names as given.</summary>
    public static string Display(string name) => name == "(auto attack)" ? "Ataque automático" : name;

    /// <summary>Class codes come four per class: 4, 5, 6 and 7 are class 1. Unknown codes give null.</summary>
    public static string? ClassFromCode(int classCode) => Classes.GetValueOrDefault(classCode / 4);

    private static SkillDocument Read()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "skills", "skill_names.json");
        try
        {
            if (!File.Exists(path)) return new SkillDocument();
            var file = JsonSerializer.Deserialize<SkillFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new SkillFile();
            // Keys that are not integers are skipped.
            return new SkillDocument
            {
                Names = file.Names
                    .Where(pair => int.TryParse(pair.Key, out _) && !string.IsNullOrWhiteSpace(pair.Value))
                    .ToDictionary(pair => int.Parse(pair.Key), pair => pair.Value.Trim()),
                Buffs = file.Buffs.ToHashSet(),
            };
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new SkillDocument();
        }
    }

    private sealed class SkillFile
    {
        public Dictionary<string, string> Names { get; set; } = [];
        public List<int> Buffs { get; set; } = [];
    }

    private sealed class SkillDocument
    {
        public IReadOnlyDictionary<int, string> Names { get; init; } = new Dictionary<int, string>();
        public IReadOnlySet<int> Buffs { get; init; } = new HashSet<int>();
    }
}
