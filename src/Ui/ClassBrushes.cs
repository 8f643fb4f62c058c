/*
 * Looks up one accent brush per class: the name passes through PlayerClassService.Normalize first,
 * then the table, and every caller gets the same brush instance for the same class.
 */
using System.Windows.Media;

namespace AionDPS.Ui;

/// <summary>One accent colour per class, shared as frozen brushes.</summary>
public static class ClassBrushes
{
    /// <summary>
    /// The default comparer is ordinal and case-sensitive, so a name that Normalize returns in
    /// other casing does not match a key here.
    /// </summary>
    private static readonly Dictionary<string, Brush> ByClass = new()
    {
        ["Gladiator"] = CompactMeterPalette.Frozen(0xD9, 0x8C, 0x3F),
        ["Templar"] = CompactMeterPalette.Frozen(0x5B, 0x8D, 0xD9),
        ["Assassin"] = CompactMeterPalette.Frozen(0xA8, 0x5C, 0xD6),
        ["Ranger"] = CompactMeterPalette.Frozen(0x6B, 0xB8, 0x4A),
        ["Sorcerer"] = CompactMeterPalette.Frozen(0x3F, 0xA9, 0xD9),
        ["Spiritmaster"] = CompactMeterPalette.Frozen(0x8E, 0x6B, 0xD9),
        ["Cleric"] = CompactMeterPalette.Frozen(0xE6, 0xC8, 0x5A),
        ["Chanter"] = CompactMeterPalette.Frozen(0x4A, 0xC2, 0x9E),
        ["Brawler"] = CompactMeterPalette.Frozen(0xD9, 0x5B, 0x5B),
    };

    /// <summary>
    /// GetValueOrDefault returns this when the normalized name matches none of the nine keys.
    /// </summary>
    private static readonly Brush Unknown = CompactMeterPalette.Frozen(0x8A, 0x94, 0xA3);

    /// <summary>The class's brush; an unknown or missing class gets a neutral grey.</summary>
    public static Brush For(string? className)
        => ByClass.GetValueOrDefault(PlayerClassService.Normalize(className, ""), Unknown);
}
