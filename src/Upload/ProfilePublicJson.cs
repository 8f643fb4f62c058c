using System.Text.Json;
using System.Text.Json.Serialization;
using AionDPS.Aion2;

namespace AionDPS.Upload;

/// <summary>
/// The part of a character's profile anyone may see, as JSON: class, level, item level, combat
/// power, gear score and equipment. What is not known is left out.
/// </summary>
public static class ProfilePublicJson
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// <paramref name="own"/> is the local character when the profile is its own; its figures and
    /// equipment win over the inspected ones. Null when neither is known.
    /// </summary>
    public static string? Build(Aion2SeenProfile? profile, Aion2CharacterInfo? own)
    {
        if (profile is null && own is null) return null;
        var equipment = own is { Equipment.Count: > 0 } ? own.Equipment : profile?.Gear ?? [];
        return JsonSerializer.Serialize(new
        {
            ClassId = profile?.ClassId ?? own?.ClassCode / 4,
            Faction = profile?.Faction ?? own?.ClassCode % 4,
            Level = own?.Level,
            ItemLevel = own is { ItemLevel: > 0 } ? own.ItemLevel : profile?.BasicItemLevel?.Value,
            CombatPower = own is { CombatPower: > 0 } ? own.CombatPower : (long?)null,
            GearScore = profile?.GearScore?.Value,
            Equipment = equipment.Select(item => new { Slot = item.SlotIndex, item.ItemId, item.Enchant })
        }, Json);
    }
}
