namespace AionDPS.Aion2;

/// <summary>One HP reading and its time.</summary>
public readonly record struct HpSample(DateTime At, long Hp);
