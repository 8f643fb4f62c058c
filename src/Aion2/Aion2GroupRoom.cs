namespace AionDPS.Aion2;

/// <summary>
/// 그룹 진행 중인 던전 방 메타 1개.
/// </summary>
public sealed record Aion2GroupRoom(
    int Id,
    string Title,
    int DungeonId,
    string DungeonName,
    string ContentType,
    int MaxMembers,
    int State,
    DateTime SeenAtUtc,
    IReadOnlyList<Aion2GroupMember> Members)
{
    /// <summary>
    /// 모집 중 (State 가 0 또는 2). 이 동안 멤버 로스터는 일시적일 수 있다.
    /// </summary>
    public bool IsForming => State is 0 or 2;
}
