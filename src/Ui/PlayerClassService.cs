using AionDPS.Builds;
using AionDPS.Data;

namespace AionDPS.Ui;

/// <summary>Brings a class name from the game or the user to the catalogue's English name.</summary>
public static class PlayerClassService
{
    /// <summary>
    /// "gladiator", "Gladiador" and " Gladiator " all give "Gladiator"; a blank or unknown name
    /// gives <paramref name="fallback"/>.
    /// </summary>
    public static string Normalize(string? className, string fallback)
    {
        if (string.IsNullOrWhiteSpace(className)) return fallback;
        var english = BuildServices.NormalizeClass(className).Trim();
        return ClassCatalog.Classes.FirstOrDefault(name => name.Equals(english, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }
}
