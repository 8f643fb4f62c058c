/*
 * Immutable snapshot types for the pet radar: the player's position fix and heading, each with its
 * own time, age and source, plus the nearby monsters with their distance and bearing.
 */
using System;
using System.Collections.Generic;

namespace AionDPS.Aion2.Pets;

public sealed record PetRadarMonster(
    int EntityId,
    int TemplateId,
    int PetId,
    string Name,
    double X,
    double Y,
    double DistanceMeters,
    double BearingDegrees,
    DateTime SeenAtUtc,
    bool Pinned,
    int SoulsNeeded);

public sealed class PetRadarState
{
    public uint? CurrentMapId { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public DateTime? FixAtUtc { get; init; }
    public double? HeadingDegrees { get; init; }
    public DateTime? HeadingAtUtc { get; init; }
    public long? FixAgeMs { get; init; }
    public long? HeadingAgeMs { get; init; }
    public string? FixSource { get; init; }
    public string? HeadingSource { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a state built without monsters has nothing to iterate rather
    /// than null.
    /// </summary>
    public IReadOnlyList<PetRadarMonster> Monsters { get; init; } = [];
}
