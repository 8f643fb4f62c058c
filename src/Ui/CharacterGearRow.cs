using System.Windows.Media;

namespace AionDPS.Ui;

public sealed record CharacterGearRow(
    string SlotCode,
    string SlotName,
    string Name,
    int ItemLevel,
    string EnchantDisplay,
    double FillPercent,
    Brush GradeBrush);
