namespace AionDPS.Aion2.Protocol;

/// <summary>The group an opcode belongs to in the protocol table.</summary>
public enum OpcodeFamily
{
    Unknown,
    Session,
    Compressed,
    Combat,
    Entity,
    Character,
    Inventory,
    Content,
    Group,
    Map,
    Movement,
    Pet,
}
