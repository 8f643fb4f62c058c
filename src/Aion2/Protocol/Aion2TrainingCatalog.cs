/*
 * Classifies training dummy NPCs in two independent ways: an exact lookup of numeric ids in a
 * fixed set, and a case-insensitive substring test on the display name.
 */
namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Classification helpers for training dummy NPC names and ids.
/// </summary>
public static class Aion2TrainingCatalog
{
    /// <summary>
    /// Known training dummy NPC ids.
    /// </summary>
    private static readonly HashSet<int> KnownNpcIds =
    [
        2300229,
        2300919,
        2310229,
        2310919,
        2320229,
        2320919,
        2400032,
        2400035,
        2400392,
        2500075,
        2500076,
        2701376,
        2090773,
        2702605,
    ];

    /// <summary>
    /// Exact match only, so any id not in the set returns false.
    /// </summary>
    public static bool IsTrainingDummy(int npcId) => KnownNpcIds.Contains(npcId);

    public static bool LooksLikeTrainingName(string? name)
    {
        // Null, empty or all-whitespace names return false before any matching is tried.
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var trimmed = name.Trim();
        // Any one keyword anywhere in the name is enough, in any letter case, so "  Old dummy A "
        // matches on "Dummy".
        return trimmed.Contains("Training", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Dummy", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Boneco", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Treino", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Scarecrow", StringComparison.OrdinalIgnoreCase);
    }
}
