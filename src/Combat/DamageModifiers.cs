namespace AionDPS.Combat;

/// <summary>Special results the game attaches to a hit; one hit may carry several.</summary>
[Flags]
public enum DamageModifiers
{
    None = 0,
    Parry = 1 << 0,
    Perfect = 1 << 1,
    Double = 1 << 2,
    Back = 1 << 3,
    Frontal = 1 << 4,
    PowerShard = 1 << 5,
}
