namespace AionDPS.Aion2;

/// <summary>An entity's item level and combat power as the game reported them.</summary>
public sealed record Aion2CombatStats(int ItemLevel, long CombatPower);
