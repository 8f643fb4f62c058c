namespace AionDPS.Aion2;

/// <summary>
/// One dungeon room a group is running.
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
    /// Recruiting (State 0 or 2); meanwhile the member roster may still change.
    /// </summary>
    public bool IsForming => State is 0 or 2;
}
