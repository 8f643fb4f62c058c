using System.IO;
using System.Linq;
using System.Text.Json;

namespace AionDPS.Aion2.Research;

public sealed class CharacterChecklistSnapshot
{
    public string Name { get; set; } = "";
    public int ServerId { get; set; }
    public int ClassCode { get; set; }
    public int Level { get; set; }
    public int ItemLevel { get; set; }
    public long CombatPower { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? LastCapturedAtUtc { get; set; }
    public ContentCounterState Counters { get; set; } = new();

    public CharacterChecklistSnapshot Clone()
    {
        return new CharacterChecklistSnapshot
        {
            Name = Name,
            ServerId = ServerId,
            ClassCode = ClassCode,
            Level = Level,
            ItemLevel = ItemLevel,
            CombatPower = CombatPower,
            LastSeenAtUtc = LastSeenAtUtc,
            LastCapturedAtUtc = LastCapturedAtUtc,
            Counters = Counters.Clone()
        };
    }
}

public static class CharacterChecklistStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "character-checklists.json");

    /// <summary>
    /// Case and surrounding spaces are ignored: " Foo " on server 3 gives "3:FOO".
    /// </summary>
    public static string Key(string name, int serverId) =>
        $"{serverId}:{name.Trim().ToUpperInvariant()}";

    public static IReadOnlyList<CharacterChecklistSnapshot> LoadAll(string path)
    {
        return LoadAll(path, DateTime.UtcNow);
    }

    internal static IReadOnlyList<CharacterChecklistSnapshot> LoadAll(string path, DateTime nowUtc)
    {
        // Gate serializes access only within this process.
        lock (Gate)
        {
            return (ReadAll(path, nowUtc) ?? [])
                .Select(snapshot => snapshot.Clone())
                .ToArray();
        }
    }

    public static CharacterChecklistSnapshot? Find(string path, string name, int serverId)
    {
        var key = Key(name, serverId);
        // Each call re-reads and re-normalizes the whole file.
        return LoadAll(path).FirstOrDefault(snapshot => Key(snapshot.Name, snapshot.ServerId) == key);
    }

    public static void Upsert(
        string path,
        Aion2CharacterInfo character,
        ContentCounterState counters,
        DateTime seenAtUtc,
        DateTime? capturedAtUtc = null)
    {
        // Blank names are never stored, and the call writes nothing.
        if (string.IsNullOrWhiteSpace(character.Name))
        {
            return;
        }

        lock (Gate)
        {
            var snapshots = ReadAll(path, seenAtUtc);
            // A file that could not be opened is left as it is rather than written over.
            if (snapshots is null) return;
            var key = Key(character.Name, character.ServerId);
            var snapshot = snapshots.FirstOrDefault(item => Key(item.Name, item.ServerId) == key);
            if (snapshot is null)
            {
                snapshot = new CharacterChecklistSnapshot();
                snapshots.Add(snapshot);
            }

            // Server-scoped counters are shared by every character on a server. The source is the
            // snapshot with the latest capture, which may be the one being updated.
            var scopedSource = snapshots
                .Where(item => item.ServerId == character.ServerId && item.Counters is not null)
                .OrderByDescending(item => item.LastCapturedAtUtc ?? DateTime.MinValue)
                .FirstOrDefault();
            // A call without a capture time ranks as oldest, so any captured source on the server
            // wins.
            var capturedAt = capturedAtUtc?.ToUniversalTime() ?? DateTime.MinValue;
            var scopedSourceCapturedAt = scopedSource?.LastCapturedAtUtc ?? DateTime.MinValue;
            var checklist = counters.Clone();
            ContentCounterState scopedSourceState;
            // The comparison is strict, so on a tie the incoming counters win. Newer stored server
            // data replaces the incoming server-scoped values. Otherwise the incoming values stay
            // and only their gaps are filled.
            if (scopedSource is not null && scopedSourceCapturedAt > capturedAt)
            {
                checklist.ApplyServerScopedFrom(scopedSource.Counters);
                scopedSourceState = scopedSource.Counters;
            }
            else
            {
                if (scopedSource is not null)
                {
                    checklist.FillMissingServerScopedFrom(scopedSource.Counters);
                }

                scopedSourceState = checklist;
            }

            snapshot.Name = character.Name.Trim();
            snapshot.ServerId = character.ServerId;
            snapshot.ClassCode = character.ClassCode;
            snapshot.Level = character.Level;
            // Zero item level or combat power keeps the previously saved value.
            if (character.ItemLevel > 0)
            {
                snapshot.ItemLevel = character.ItemLevel;
            }

            if (character.CombatPower > 0)
            {
                snapshot.CombatPower = character.CombatPower;
            }

            snapshot.LastSeenAtUtc = seenAtUtc.ToUniversalTime();
            snapshot.Counters = checklist;
            // LastCapturedAtUtc only moves forward when a capture time is given.
            if (capturedAtUtc.HasValue)
            {
                snapshot.LastCapturedAtUtc = capturedAtUtc.Value.ToUniversalTime();
            }

            // Pushes the chosen server-scoped state onto every other character on this server so
            // they all agree.
            foreach (var other in snapshots.Where(item =>
                         item.ServerId == character.ServerId && !ReferenceEquals(item, snapshot)))
            {
                other.Counters ??= new ContentCounterState();
                other.Counters.ApplyServerScopedFrom(scopedSourceState);
            }

            WriteAll(path, snapshots);
        }
    }

    /// <summary>
    /// Ties on combat power fall through to item level, then level, then the most recent sighting.
    /// </summary>
    public static CharacterChecklistSnapshot? Strongest(
        IEnumerable<CharacterChecklistSnapshot> snapshots) =>
        snapshots
            .OrderByDescending(snapshot => snapshot.CombatPower)
            .ThenByDescending(snapshot => snapshot.ItemLevel)
            .ThenByDescending(snapshot => snapshot.Level)
            .ThenByDescending(snapshot => snapshot.LastSeenAtUtc)
            .FirstOrDefault();

    /// <summary>Damaged JSON reads as empty; a file that is locked or denied reads as null.</summary>
    private static List<CharacterChecklistSnapshot>? ReadAll(string path, DateTime nowUtc)
    {
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }

            var json = File.ReadAllText(path);
            var snapshots = JsonSerializer.Deserialize<List<CharacterChecklistSnapshot>>(json, Options) ?? [];
            foreach (var snapshot in snapshots)
            {
                // Older files may lack these sections. Filling them lets later code skip null
                // checks.
                snapshot.Counters ??= new ContentCounterState();
                snapshot.Counters.CharacterRawCounters ??= new Dictionary<uint, ObservedContentCounter>();
                snapshot.Counters.ServerRawCounters ??= new Dictionary<uint, ObservedContentCounter>();
                // Derived values are recomputed from raw counters rather than taken from the file.
                snapshot.Counters.RebuildDerivedValuesFromRawCounters();
                var cache = new ContentCounterCache
                {
                    SavedAtUtc = snapshot.LastCapturedAtUtc ?? snapshot.LastSeenAtUtc,
                    Source = "live",
                    State = snapshot.Counters
                };
                // Clears counters whose reset boundary has passed since the capture time. Upsert
                // passes the sighting time as "now".
                ContentCounterStore.InvalidateCountersAcrossResets(cache, nowUtc);
                // Abyss state is never carried over from disk.
                snapshot.Counters.AbyssActive = null;
            }

            // Drops nameless entries. When several entries share a key, the most recently seen one
            // is kept.
            return snapshots
                .Where(snapshot => !string.IsNullOrWhiteSpace(snapshot.Name))
                .GroupBy(snapshot => Key(snapshot.Name, snapshot.ServerId), StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.LastSeenAtUtc).First())
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteAll(string path, IReadOnlyList<CharacterChecklistSnapshot> snapshots)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a side file and then moving it means an interrupted write leaves the
            // previous file intact.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshots, Options));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
