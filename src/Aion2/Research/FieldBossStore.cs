using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Research;

/// <summary>
/// Keeps the latest merged snapshot per map for each server in one JSON file; Gate only serialises
/// callers within this process.
/// </summary>
public static class FieldBossStore
{
    private const string CrossProcessGateName = @"Local\A2Overlay.FieldBossStore";
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private sealed class Document
    {
        public Dictionary<int, List<FieldBossSnapshot>> Servers { get; set; } = [];

        [JsonIgnore]
        public bool Unreadable { get; init; }
    }

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay", "field-bosses.json");

    public static IReadOnlyList<FieldBossSnapshot> Load(string path, int serverId)
    {
        // Non-positive server ids never touch the file.
        if (serverId <= 0) return [];
        lock (Gate)
            return Read(path).Servers.TryGetValue(serverId, out var snapshots)
                ? Normalize(snapshots).Select(Clone).ToArray()
                : [];
    }

    public static IReadOnlyList<FieldBossSnapshot> MergeLatest(
        IEnumerable<FieldBossSnapshot> first,
        IEnumerable<FieldBossSnapshot> second) =>
        Normalize(first.Concat(second)).Select(Clone).ToArray();

    /// <summary>
    /// Merges the snapshots into the server's saved history and replaces the file through a
    /// temporary one; the named mutex keeps other processes from writing at the same time.
    /// </summary>
    public static void Save(string path, int serverId, IEnumerable<FieldBossSnapshot> snapshots)
    {
        if (serverId <= 0) return;
        lock (Gate)
        {
            using var crossProcessGate = new Mutex(false, CrossProcessGateName);
            try
            {
                crossProcessGate.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The mutex is still acquired when its previous owner exited without releasing it.
            }
            try
            {
                var document = Read(path);
                // A file that could not be opened is left as it is rather than written over.
                if (document.Unreadable) return;
                document.Servers[serverId] = [.. MergeLatest(document.Servers.GetValueOrDefault(serverId) ?? [], snapshots)];
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(document, Options));
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            finally
            {
                crossProcessGate.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty document, so such a file loads as
    /// no history; one that is locked or denied is also marked unreadable, so Save keeps it.
    /// </summary>
    private static Document Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Options) ?? new Document()
                : new Document();
        }
        catch (JsonException)
        {
            return new Document();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new Document { Unreadable = true };
        }
    }

    private static IEnumerable<FieldBossSnapshot> Normalize(IEnumerable<FieldBossSnapshot> snapshots)
        => snapshots
            .Where(snapshot => snapshot.MapId > 0 && snapshot.Entries is not null)
            .GroupBy(snapshot => snapshot.MapId)
            .Select(MergeMapHistory)
            .OrderBy(snapshot => snapshot.MapId);

    /// <summary>
    /// Replays one map oldest to newest. An alive boss keeps the time from the first reading of an
    /// unbroken alive run; a defeat or absence breaks it. Example: alive 100, then alive 250,
    /// merges to 100.
    /// </summary>
    private static FieldBossSnapshot MergeMapHistory(IGrouping<uint, FieldBossSnapshot> history)
    {
        var ordered = history.OrderBy(snapshot => snapshot.ObservedAtUtc).ToArray();
        var previous = new Dictionary<uint, FieldBossReading>();
        foreach (var snapshot in ordered)
        {
            var current = new Dictionary<uint, FieldBossReading>();
            foreach (var entry in snapshot.Entries)
            {
                if (entry.Alive && previous.TryGetValue(entry.Id, out var oldEntry)
                    && oldEntry.Alive && oldEntry.TimeMilliseconds > 0)
                    current[entry.Id] = entry with { TimeMilliseconds = oldEntry.TimeMilliseconds };
                else
                    current[entry.Id] = entry;
            }
            previous = current;
        }
        var latest = ordered[^1];
        // After the loop, previous holds exactly the latest snapshot's ids, so this lookup cannot
        // miss.
        var entries = latest.Entries.Select(reading => previous[reading.Id]).ToArray();
        return new(latest.MapId, latest.ObservedAtUtc.ToUniversalTime(), entries);
    }

    private static FieldBossSnapshot Clone(FieldBossSnapshot snapshot) => new(snapshot.MapId,
        snapshot.ObservedAtUtc.ToUniversalTime(),
        snapshot.Entries.ToArray());
}
