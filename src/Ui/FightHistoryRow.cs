namespace AionDPS.Ui;

/// <summary>A row of the dashboard's fight history; its id is the fight's id in the history store.</summary>
public sealed record FightHistoryRow(long Id);
