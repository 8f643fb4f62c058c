namespace AionDPS.Combat.Sources;

/// <summary>Where the meter's events come from: the live capture, or a replay of a saved session.</summary>
public interface ICombatSource : IDisposable
{
    IEntityDirectory Entities { get; }

    /// <summary>The latest measured round trip to the game server, or null when none is recent.</summary>
    int? CurrentPingMs { get; }

    event Action<SourceStatus>? StatusChanged;

    void Start();

    /// <summary>
    /// Hands over what was decoded since the last poll and clears it. While paused the events are
    /// dropped; without retainHistory they are not kept for a later session file.
    /// </summary>
    CombatBatch Poll(bool paused = false, bool retainHistory = true);
}

/// <summary>Who is who: the names and roles of the object ids that events carry.</summary>
public interface IEntityDirectory
{
    int LocalPlayerId { get; }

    bool IsLocalPlayer(int id);

    string NameFor(int id);
}

/// <summary>What a source decoded between two polls.</summary>
public sealed record CombatBatch(
    IReadOnlyList<DamageEvent> Damage,
    IReadOnlyList<AvoidEvent> Avoids,
    IReadOnlyList<KillEvent> Kills,
    IReadOnlyList<ConsumableEvent> Consumables)
{
    public static CombatBatch Empty { get; } = new([], [], [], []);
}

public enum SourceState
{
    Idle,
    Waiting,
    Connected,
    Error,
}

/// <summary>A change of the source's state, with a message for the user.</summary>
public sealed record SourceStatus(SourceState State, string Message);

/// <summary>What a source can tell beyond plain combat events.</summary>
[Flags]
public enum SourceCapabilities
{
    None = 0,
}
