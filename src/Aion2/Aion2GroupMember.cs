namespace AionDPS.Aion2;

/// <summary>
/// One member of a group room.
/// <list type="bullet">
///   <item><description><b>Slot</b> = the member's slot index in the room.</description></item>
///   <item><description><b>Leader</b> = whether the member leads the room.</description></item>
/// </list>
/// </summary>
/// <param name="ResurrectionStones">Resurrection stones held; null when unknown.</param>
public sealed record Aion2GroupMember(
    int Slot,
    int EntityId,
    int ServerId,
    string Name,
    string ClassName,
    int Level,
    int ItemLevel,
    long CombatPower,
    bool Ready,
    bool Leader,
    long? ResurrectionStones = null);
