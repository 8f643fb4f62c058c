namespace AionDPS.Aion2;

/// <summary>
/// Another player's loadout as an inspected profile showed it. ClassId and Faction are the two
/// parts of a class code (code / 4 and code % 4); null when the profile left them out.
/// </summary>
public sealed record Aion2SeenProfile(
    int? ClassId,
    int? Faction,
    Aion2ProfileStat? GearScore,
    Aion2ProfileStat? BasicItemLevel,
    IReadOnlyList<Aion2SeenEquipment> Equipment)
{
    /// <summary>The equipment in the shape the local character's gear has.</summary>
    public IReadOnlyList<Aion2EquippedItem> Gear =>
        [.. Equipment.Select(item => new Aion2EquippedItem(item.SlotIndex, item.ItemId, item.EnchantLevel))];
}

/// <summary>One figure of an inspected profile.</summary>
public sealed record Aion2ProfileStat(int Value);

/// <summary>One item of an inspected profile: slot, item id and enchant level.</summary>
public sealed record Aion2SeenEquipment(int SlotIndex, int ItemId, int EnchantLevel);
