namespace AionDPS.Aion2;

/// <summary>
/// 그룹 방의 멤버 1명.
/// <list type="bullet">
///   <item><description><b>Slot</b> = 정원 슬롯 인덱스.</description></item>
///   <item><description><b>Leader</b> = 방장 여부.</description></item>
/// </list>
/// </summary>
/// <param name="ResurrectionStones">부활석 보유량. 모르면 null.</param>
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
