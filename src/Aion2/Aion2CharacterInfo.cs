namespace AionDPS.Aion2;

/// <summary>
/// The local character as the game confirms it. Restored marks one read back from the character
/// store rather than received in this session.
/// </summary>
public sealed record Aion2CharacterInfo(
    int CombatId,
    string Name,
    int ClassCode,
    int Level,
    IReadOnlyList<Aion2EquippedItem> Equipment,
    DateTime ReceivedAt,
    bool DungeonSubmitted,
    int ServerId = 0,
    int ItemLevel = 0,
    long CombatPower = 0,
    uint? MapId = null)
{
    public bool Restored { get; init; }
}

/// <summary>One equipped item: its slot, item id and enchant level.</summary>
public sealed record Aion2EquippedItem(int SlotIndex, int ItemId, int Enchant);
