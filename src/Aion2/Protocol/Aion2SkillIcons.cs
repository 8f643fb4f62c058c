using System.IO;

namespace AionDPS.Aion2.Protocol;

/// <summary>Skill icon files under assets/aion2/skills/icons/, named by skill id.</summary>
public static class Aion2SkillIcons
{
    /// <summary>
    /// Full path of the skill's icon, or of its base skill's icon (the id rounded down to 10000);
    /// null when neither file exists.
    /// </summary>
    public static string? PathFor(int skillId)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "skills", "icons");
        return new[] { skillId, skillId - skillId % 10_000 }
            .Select(id => Path.Combine(folder, $"{id}.png"))
            .FirstOrDefault(File.Exists);
    }
}
