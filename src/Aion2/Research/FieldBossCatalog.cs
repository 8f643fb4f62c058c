using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Research;

/// <summary>Entrada completa do catálogo, usada para consultas amigáveis por id.</summary>
public sealed class FieldBossCatalogEntry
{
    public uint Id { get; set; }
    public uint MapId { get; set; }
    public string Name { get; set; } = "";
    public string Map { get; set; } = "";
    public int Level { get; set; }
    public string Tag { get; set; } = "";
    public string ImageUrl { get; set; } = "";
}

/// <summary>
/// Catálogo versionado usado para nomear bosses de campo sem apresentar identificadores internos
/// como se fossem nomes. Quando o arquivo estiver ausente ou inválido, o catálogo fica vazio.
/// </summary>
public static class FieldBossCatalog
{
    /// <summary>
    /// The file is read on first access only; later changes to it are not picked up.
    /// </summary>
    public static IReadOnlyDictionary<uint, FieldBossCatalogEntry> All => Entries.Value;

    private static readonly Lazy<IReadOnlyDictionary<uint, FieldBossCatalogEntry>> Entries = new(Load);

    private sealed class Document
    {
        public List<FieldBossCatalogEntry> Bosses { get; set; } = [];
    }

    private static IReadOnlyDictionary<uint, FieldBossCatalogEntry> Load()
    {
        // Resolved against the application base directory, not the working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "schedule", "field_bosses.json");
        try
        {
            // A missing file yields an empty catalog rather than an error.
            if (!File.Exists(path)) return new Dictionary<uint, FieldBossCatalogEntry>();
            var json = File.ReadAllText(path);
            var document = JsonSerializer.Deserialize<Document>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new Document();
            // Entries without id, map id or name are dropped; for duplicate ids the first one in
            // file order wins.
            return document.Bosses
                .Where(entry => entry.Id > 0 && entry.MapId > 0 && !string.IsNullOrWhiteSpace(entry.Name))
                .GroupBy(entry => entry.Id)
                .Select(group => group.First())
                .ToDictionary(entry => entry.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, permission and JSON errors fall back to an empty catalog; other exceptions
            // propagate.
            return new Dictionary<uint, FieldBossCatalogEntry>();
        }
    }
}
