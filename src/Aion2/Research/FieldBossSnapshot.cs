namespace AionDPS.Aion2.Research;

/// <summary>
/// Snapshot imutável de um boss de campo observado no servidor.
/// </summary>
public sealed record FieldBossReading(uint Id, bool Alive, float? X, float? Y, float? Z, long TimeMilliseconds);

public sealed record FieldBossSnapshot(uint MapId, DateTime ObservedAtUtc,
    IReadOnlyList<FieldBossReading> Entries)
{
    /// <summary>
    /// Shared placeholder with map id 0 and DateTime.MinValue, meaning nothing has been observed
    /// yet.
    /// </summary>
    public static FieldBossSnapshot Empty { get; } = new(0, DateTime.MinValue, Array.Empty<FieldBossReading>());
}
