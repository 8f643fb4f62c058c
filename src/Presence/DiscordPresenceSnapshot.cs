namespace AionDPS.Presence;

/// <summary>What the rich presence shows: the character and, during a boss fight, the encounter.</summary>
public sealed record DiscordPresenceSnapshot(
    string Character,
    string ClassName,
    int Level,
    string Server,
    string? Encounter = null);
