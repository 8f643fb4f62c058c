namespace AionDPS.Combat.Sources;

/// <summary>A kill seen on the wire; the killer is null when the game does not name one.</summary>
public readonly record struct KillEvent(
    DateTime Timestamp,
    int? KillerObjectId,
    int VictimObjectId,
    bool VictimIsPlayer);

/// <summary>A hit that the target avoided (dodge, block or resist), so no damage was dealt.</summary>
public readonly record struct AvoidEvent(
    DateTime Timestamp,
    int SourceObjectId,
    int TargetObjectId);

/// <summary>A consumable or buff applied by an actor to a target, e.g. a resurrection spiritstone.</summary>
public readonly record struct ConsumableEvent(
    DateTime Timestamp,
    int ActorObjectId,
    int TargetObjectId,
    int SkillId,
    string Name,
    bool IsResurrectionSpiritstone = false);
