using System.Windows;

namespace AionDPS.Combat;

/// <summary>
/// A single combat log row buffered during the grace window.
/// Emitted to callers once the owning action closes (direct hits AND ticks).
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
/// A detected death in the character's log. <paramref name="KillingBlow"/> is
/// the last hit the player took within the 3-second attribution window before
/// the HP dropped to 0; null if no hit was observed in the window.
/// </summary>
public readonly record struct Death(
    DateTime     At,
    int          PlayerId,
    DamageEvent? KillingBlow);
