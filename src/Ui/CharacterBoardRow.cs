namespace AionDPS.Ui;

/// <summary>A Daevanion board line of the character page: board name and its summary.</summary>
public sealed record CharacterBoardRow(string Name, string Summary);
