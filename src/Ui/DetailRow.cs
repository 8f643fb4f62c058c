namespace AionDPS.Ui;

/// <summary>Single detail line with slot, name, level and icon.</summary>
public sealed record DetailRow(string Slot, string Name, string Level, string Icon);
