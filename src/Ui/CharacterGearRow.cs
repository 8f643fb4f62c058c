/*
 * Builds display rows for equipped gear. Row combines an equipped item, its optional catalog entry
 * and the highest worn item level. SlotCode, SlotName and GradeBrush turn the catalog slot name
 * and grade into a badge, a label and a colour.
 */
using System.Windows.Media;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Ui;

/// <summary>
/// FillPercent is the item level as a percentage of the top level, so level 150 against a top of
/// 200 gives 75. EnchantDisplay is empty unless the enchant is positive.
/// </summary>
public sealed record CharacterGearRow(
    string SlotCode,
    string SlotName,
    string Name,
    int ItemLevel,
    string EnchantDisplay,
    double FillPercent,
    Brush GradeBrush);

/// <summary>Slot badges, slot names and grade colours of the gear rows, by item-catalog slot name.</summary>
public static class CharacterGear
{
    /// <summary>
    /// The row of one equipped item; <paramref name="topLevel"/>, the highest item level worn, scales
    /// the bar (0 leaves it empty). An item missing from the catalog shows its id.
    /// </summary>
    public static CharacterGearRow Row(Aion2EquippedItem item, Aion2ItemInfo? info, int topLevel) => new(
        SlotCode(info?.Slot),
        SlotName(info?.Slot, item.SlotIndex),
        info?.Name ?? $"Item {item.ItemId}",
        info?.ItemLevel ?? 0,
        item.Enchant > 0 ? $"+{item.Enchant}" : "",
        topLevel == 0 ? 0 : (info?.ItemLevel ?? 0) * 100.0 / topLevel,
        GradeBrush(info?.Grade ?? 0));

    /// <summary>
    /// Known catalog slots map to fixed badges. Any other name of two or more characters uses its
    /// first two letters uppercased, so "Wing" gives "WI"; null or one-character names give "?".
    /// </summary>
    public static string SlotCode(string? slot) => slot switch
    {
        "MainHand" => "AR",
        "SubHand" => "SE",
        "Helmet" => "CA",
        "Shoulder" => "OM",
        "Torso" => "PE",
        "Pants" => "CL",
        "Gloves" => "LU",
        "Boots" => "BO",
        "Necklace" => "CO",
        "Earring" => "BR",
        "Ring" => "AN",
        "Bracelet" => "PU",
        "Belt" => "CI",
        "Cape" => "CP",
        "Amulet" => "AM",
        "Rune" => "RU",
        _ when slot is { Length: >= 2 } => slot[..2].ToUpperInvariant(),
        _ => "?"
    };

    /// <summary>
    /// Null or unknown slots fall back to a label numbered by the equipped slot index, so index 7
    /// gives "Espaço 7".
    /// </summary>
    public static string SlotName(string? slot, int index) => slot switch
    {
        "MainHand" => "Arma",
        "SubHand" => "Secundária",
        "Helmet" => "Capacete",
        "Shoulder" => "Ombros",
        "Torso" => "Peitoral",
        "Pants" => "Calças",
        "Gloves" => "Luvas",
        "Boots" => "Botas",
        "Necklace" => "Colar",
        "Earring" => "Brinco",
        "Ring" => "Anel",
        "Bracelet" => "Pulseira",
        "Belt" => "Cinto",
        "Cape" => "Capa",
        "Amulet" => "Amuleto",
        "Rune" => "Runa",
        _ => $"Espaço {index}"
    };

    /// <summary>
    /// Creates a new brush on each call. Grade 0, which Row passes for items missing from the
    /// catalog, shares grade 1's colour, and every grade above 6 uses the last colour.
    /// </summary>
    public static Brush GradeBrush(int grade) => new SolidColorBrush(grade switch
    {
        <= 1 => Color.FromRgb(0x8E, 0x99, 0xA0),
        2 => Color.FromRgb(0x61, 0x8A, 0x6C),
        3 => Color.FromRgb(0x5D, 0x78, 0xA3),
        4 => Color.FromRgb(0xB0, 0x7B, 0x37),
        5 => Color.FromRgb(0xC4, 0x68, 0x3F),
        6 => Color.FromRgb(0xB9, 0x4F, 0x47),
        _ => Color.FromRgb(0x80, 0x67, 0x86)
    });
}
