/*
 * Turns insight group and stat ids into display names, falling back to generated labels for
 * unknown ids, and adds up the stat bonuses that the active insight preset gives across every
 * group of a collection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Pets;

public sealed record PetInsightAppliedEffect(int StatId, string Name, int Value);

/// <summary>
/// Nomes exibidos dos grupos e atributos de Insight dos mascotes e soma dos
/// efeitos aplicados pelo preset ativo.
/// </summary>
public static class PetInsightCatalog
{
    private static readonly IReadOnlyDictionary<int, string> GroupNames = new Dictionary<int, string>
    {
        [2] = "Cogni",
        [3] = "Fera",
        [4] = "Natura",
        [5] = "Varian",
        [6] = "Especial",
    };

    private static readonly IReadOnlyDictionary<int, string> StatNames = new Dictionary<int, string>
    {
        [199] = "PM",
        [100] = "Acerto Crítico pela Retaguarda",
        [122] = "Evasão em JvA",
        [193] = "PV",
        [587] = "Ataque Frontal",
    };

    /// <summary>
    /// An unknown id such as 9 yields "Grupo 9"; StatName works the same way.
    /// </summary>
    public static string GroupName(int id) => GroupNames.GetValueOrDefault(id, $"Grupo {id}");

    public static string StatName(int id) => StatNames.GetValueOrDefault(id, $"Atributo #{id}");

    public static IReadOnlyList<PetInsightAppliedEffect> AppliedEffects(
        PetCollectionState collection)
    {
        // A preset of zero or below counts as preset 1.
        var presetId = collection.ActiveInsightPreset > 0
            ? collection.ActiveInsightPreset
            : 1;
        // Each group uses the matching preset, else its first one; groups without presets add
        // nothing. Equal stats are summed across groups, e.g. stat 193 at 50 and 30 gives one
        // effect of 80, and the result is ordered by name.
        return collection.InsightGroups
            .SelectMany(group => (group.Presets
            .FirstOrDefault(preset => preset.Preset == presetId)
            ?? group.Presets.FirstOrDefault())?.Slots
            ?? [])
            .Where(slot => slot.StatId > 0 && slot.Value != 0)
            .GroupBy(slot => slot.StatId)
            .Select(group => new PetInsightAppliedEffect(
                group.Key,
                StatName(group.Key),
                group.Sum(slot => slot.Value)))
            .OrderBy(effect => effect.Name)
            .ToArray();
    }
}
