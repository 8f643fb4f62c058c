/*
 * Holds the fixed list of class names and looks up per-class abbreviations, icon files and
 * localized display names. Icon and display-name lookups read from an assets/classes folder under
 * the application base directory. Display names are loaded once into a static table from JSON that
 * maps class name to language code to text. A missing file, or one that fails with the caught JSON
 * or I/O errors, leaves that table empty.
 */
using System.IO;
using System.Text.Json;

namespace AionDPS.Data;

public static class ClassCatalog
{
    private static readonly string[] Aion2Classes =
    [
        "Assassin",
        "Brawler",
        "Chanter",
        "Cleric",
        "Spiritmaster",
        "Gladiator",
        "Ranger",
        "Sorcerer",
        "Templar"
    ];

    private static readonly Dictionary<string, Dictionary<string, string>> DisplayNames = LoadDisplayNames();

    public static IReadOnlyList<string> Classes => Aion2Classes;

    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public static bool IsKnownClass(string className) =>
        Aion2Classes.Contains(className, StringComparer.Ordinal);

    /// <summary>
    /// Unlisted names fall back to their first three letters in upper case, for example "Warrior"
    /// becomes "WAR"; names of three letters or fewer are upper-cased whole.
    /// </summary>
    public static string Abbreviation(string className) => className switch
    {
        "Assassin" => "ASN",
        "Chanter" => "CHA",
        "Cleric" => "CLR",
        "Spiritmaster" => "SM",
        "Brawler" => "BRW",
        "Gladiator" => "GLA",
        "Ranger" => "RNG",
        "Sorcerer" => "SOR",
        "Templar" => "TPL",
        _ when className.Length <= 3 => className.ToUpperInvariant(),
        _ => className[..3].ToUpperInvariant()
    };

    public static string? IconFileName(string className)
    {
        if (string.IsNullOrWhiteSpace(className))
            return null;

        // Elementalist maps to the Spiritmaster icon. Other names are matched case-insensitively
        // to their canonical spelling, and unknown names are used as given.
        var canonicalClass = className.Equals("Elementalist", StringComparison.OrdinalIgnoreCase)
            ? "Spiritmaster"
            : Aion2Classes.FirstOrDefault(name =>
                name.Equals(className, StringComparison.OrdinalIgnoreCase)) ?? className;

        var iconDirectory = Path.Combine(AppContext.BaseDirectory, "assets", "classes", "icons");
        var fluentFileName = $"{canonicalClass}-fluent.png";
        // A -fluent variant takes precedence over the plain PNG; only the file name is returned,
        // not the full path.
        if (File.Exists(Path.Combine(iconDirectory, fluentFileName)))
            return fluentFileName;

        var fileName = $"{canonicalClass}.png";
        return File.Exists(Path.Combine(iconDirectory, fileName)) ? fileName : null;
    }

    public static bool HasIcon(string className) => IconFileName(className) is not null;

    private static Dictionary<string, Dictionary<string, string>> LoadDisplayNames()
    {
        try
        {
            var path = Path.Combine(
                AppContext.BaseDirectory,
                "assets",
                "classes",
                "class_names_i18n.json");
            // A JSON null document deserializes to null, which is replaced by an empty table.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                      File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Falls back from the requested language to "en" and then to the class name itself; the
    /// class-name lookup is case-sensitive.
    /// </summary>
    public static string DisplayName(string className, string languageCode)
    {
        if (!DisplayNames.TryGetValue(className, out var localized))
            return className;

        return localized.TryGetValue(languageCode, out var value)
            ? value
            : localized.GetValueOrDefault("en", className);
    }
}
