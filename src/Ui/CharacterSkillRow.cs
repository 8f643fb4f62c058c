/*
 * Holds one character skill's name, level and bonus text for display.
 */
namespace AionDPS.Ui;

public sealed record CharacterSkillRow(string Name, int Level, string BonusDisplay);
