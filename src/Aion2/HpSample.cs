namespace AionDPS.Aion2;

/// <summary>시각 + HP 한 점.</summary>
public readonly record struct HpSample(DateTime At, long Hp);
