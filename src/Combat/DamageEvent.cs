namespace AionDPS.Combat;

/// <summary>
/// One hit or heal decoded from the game's traffic; a tick of damage or healing over time
/// is an event of its own (IsTick).
/// </summary>
public readonly record struct DamageEvent(
    DateTime   Timestamp,
    int        SourceObjectId,
    int        TargetObjectId,
    long       Amount,
    bool       IsHeal,
    string?    Skill     = null,
    bool       IsCritical = false,
    bool       IsTick     = false,
    int        SkillId    = 0,
    DamageModifiers Modifiers = DamageModifiers.None,
    int        MultiHitCount  = 0
);

/// <summary>
/// A death found in a player's HP readings. <paramref name="KillingBlow"/> is
/// the last hit the player took within the 3-second attribution window before
/// the HP dropped to 0; null if no hit was observed in the window.
/// </summary>
public readonly record struct Death(
    DateTime     At,
    int          PlayerId,
    DamageEvent? KillingBlow);
