namespace AionDPS.Aion2;

/// <summary>What a session file keeps of the entity directory: who was who during the fights.</summary>
public sealed record Aion2DirectorySnapshot(
    int LocalPlayerId,
    Aion2CharacterInfo? LocalCharacter,
    IReadOnlyList<Aion2KnownPlayer> Players,
    IReadOnlyDictionary<int, int> Npcs,
    IReadOnlyDictionary<int, int> SummonOwners);

/// <summary>A player the capture has named, with what is known of class, faction, server and guild.</summary>
public sealed record Aion2KnownPlayer(
    int Id,
    string Name,
    string? ClassName = null,
    string? Faction = null,
    int ServerId = 0,
    string? Guild = null);
