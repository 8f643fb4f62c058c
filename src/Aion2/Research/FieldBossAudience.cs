namespace AionDPS.Aion2.Research;

/// <summary>Who a field boss is for, as the launcher's timer page groups them.</summary>
public enum FieldBossAudience
{
    /// <summary>A boss on the open map, for anyone who is there.</summary>
    PublicFieldBoss,

    /// <summary>A boss of a scheduled content that both factions share, such as the Abyss sieges.</summary>
    SharedContentBoss,

    /// <summary>A boss that guards a relic, marked by its catalog tag.</summary>
    RelicBoss
}
