/*
 * Keeps a JSON file of where pet source monsters from radar results were last seen on each map,
 * merging each sighting into a nearby existing one. Observe reads the whole file, merges the
 * monsters, trims the list and writes only when a sighting was added or moved. One static lock
 * covers the read and the write, so two calls in this process never interleave. Writes go to a
 * temporary file that is then moved over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Pets;

public sealed class PetSourceSighting
{
    public int PetId { get; set; }
    public int TemplateId { get; set; }
    public uint MapId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
}

/// <summary>Persistent per-machine map sightings of otherwise invisible pet source monsters.</summary>
public static class PetSightingStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Lives under the user's roaming application data folder.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay", "pet-sightings.json");

    public static IReadOnlyList<PetSourceSighting> Load(string path)
    {
        // Newest first; a missing, malformed or unreadable file gives an empty list.
        lock (Gate) return Read(path).Sightings.OrderByDescending(item => item.LastSeenAtUtc).ToArray();
    }

    public static void Observe(string path, uint? mapId, IEnumerable<PetRadarMonster> monsters)
    {
        // A null or zero map id records nothing.
        if (mapId is not > 0u) return;
        lock (Gate)
        {
            var document = Read(path);
            // A file that could not be opened is left as it is rather than written over.
            if (document.Unreadable) return;
            bool changed = false;
            foreach (var monster in monsters)
            {
                // A sighting is the same one when map and template match and it lies within 12
                // units.
                var found = document.Sightings.FirstOrDefault(item =>
                    item.MapId == mapId.Value && item.TemplateId == monster.TemplateId
                    && Distance(item.X, item.Y, monster.X, monster.Y) <= 12);
                if (found is null)
                {
                    document.Sightings.Add(new PetSourceSighting
                    {
                        PetId = monster.PetId, TemplateId = monster.TemplateId,
                        MapId = mapId.Value, X = monster.X, Y = monster.Y,
                        LastSeenAtUtc = monster.SeenAtUtc.ToUniversalTime()
                    });
                    changed = true;
                }
                else if (monster.SeenAtUtc.ToUniversalTime() - found.LastSeenAtUtc >= TimeSpan.FromMinutes(1)
                         || Distance(found.X, found.Y, monster.X, monster.Y) >= 3)
                {
                    found.X = monster.X; found.Y = monster.Y;
                    found.LastSeenAtUtc = monster.SeenAtUtc.ToUniversalTime();
                    changed = true;
                }
            }
            // Keeps the 40 newest per map and template, then the 4,000 newest overall; trimming
            // alone does not mark the file changed.
            document.Sightings = document.Sightings
                .GroupBy(item => (item.MapId, item.TemplateId))
                .SelectMany(group => group.OrderByDescending(item => item.LastSeenAtUtc).Take(40))
                .OrderByDescending(item => item.LastSeenAtUtc)
                .Take(4_000)
                .ToList();
            if (changed) Write(path, document);
        }
    }

    private static double Distance(double ax, double ay, double bx, double by)
        => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>
    /// A missing or malformed file reads as empty, and the next write replaces it. A file that is
    /// locked or denied reads as unreadable, and Observe keeps it.
    /// </summary>
    private static Document Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Document();
            // A file holding JSON null reads as an empty document.
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Options) ?? new();
            document.Sightings ??= [];
            return document;
        }
        catch (JsonException) { return new Document(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new Document { Unreadable = true }; }
    }

    private static void Write(string path, Document document)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(document, Options));
            // Overwrite is allowed, so an existing file is replaced by the finished temporary one.
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed class Document
    {
        public List<PetSourceSighting> Sightings { get; set; } = [];

        /// <summary>
        /// Kept out of the JSON, so the flag exists only on documents built by Read.
        /// </summary>
        [JsonIgnore]
        public bool Unreadable { get; init; }
    }
}
