/*
 * Immutable value-equality record pairing a named point's coordinates with its map dimensions.
 */
namespace AionDPS.Aion2.Pets;

public sealed record Aion2KnownMonsterPoint(
        string Name,
        double X,
        double Y,
        int MapWidth,
        int MapHeight);
