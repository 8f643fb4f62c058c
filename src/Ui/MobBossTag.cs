namespace AionDPS.Ui;

/// <summary>
/// Tag of an entry in the target picker: the target and, for one run of several, the run's time
/// window (null for the whole target). Entries match by value.
/// </summary>
public readonly record struct MobBossTag(int TargetId, DateTime? WindowStart, DateTime? WindowEnd);
