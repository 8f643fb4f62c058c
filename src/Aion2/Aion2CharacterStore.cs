using System.Text.Json;

namespace AionDPS.Aion2;

/// <summary>
/// The last local character the game confirmed, kept on disk so the meter and the dashboard can
/// show it before the game sends it again.
/// </summary>
public static class Aion2CharacterStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "character.json");

    /// <summary>Null when the file is missing, unreadable or malformed.</summary>
    public static Aion2SavedCharacter? Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Aion2SavedCharacter>(File.ReadAllText(path))
                : null;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the directory's local character with its equipment, skills and boards. A failed
    /// write is skipped, as in the other stores; the next change writes again.
    /// </summary>
    public static void Save(string path, Aion2EntityDirectory directory)
    {
        if (directory.LocalCharacter is not { } character) return;
        var saved = new Aion2SavedCharacter(
            character.Name,
            character.ServerId,
            character.ClassCode,
            character.Level,
            DateTime.Now,
            character.ItemLevel,
            character.CombatPower,
            [.. directory.LocalEquipment.Select(item => new Aion2SavedCharacter.SavedItem(item.SlotIndex, item.ItemId, item.Enchant))],
            [.. directory.LocalSkills.Select(skill => new Aion2SavedCharacter.SavedSkill(skill.SkillId, skill.Level))],
            [.. directory.LocalDaevanion.Select(board => new Aion2SavedCharacter.SavedBoard(board.BoardId, board.NodeIds))]);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(saved, Options));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>The local character as the character store keeps it.</summary>
public sealed record Aion2SavedCharacter(
    string Name,
    int ServerId,
    int ClassCode,
    int Level,
    DateTime SavedAt,
    int ItemLevel,
    long CombatPower,
    IReadOnlyList<Aion2SavedCharacter.SavedItem> Equipment,
    IReadOnlyList<Aion2SavedCharacter.SavedSkill> Skills,
    IReadOnlyList<Aion2SavedCharacter.SavedBoard> Daevanion)
{
    public sealed record SavedItem(int SlotIndex, int ItemId, int Enchant);

    public sealed record SavedSkill(int SkillId, int Level);

    public sealed record SavedBoard(int BoardId, IReadOnlyList<int> NodeIds);
}
