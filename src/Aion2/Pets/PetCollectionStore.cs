/*
 * Keeps a JSON file of per-character pet collection snapshots plus a short list of pinned pet ids,
 * with every file access inside one static lock. LoadAll, LoadPinned, SetPinned and Upsert each
 * re-read the file through Read, which fills missing parts, recalculates progress and keeps one
 * record per server-and-name key. SetPinned and Upsert change that document and save it through
 * Write, but give up when Read marks the file unreadable. Pets not marked character-specific and
 * all insight data are shared per server: Upsert pushes a new capture onto its server mates, and
 * LoadAll merges the best values across each server before returning copies.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Pets;

/// <summary>
/// Local JSON store for the pet collection of every character seen. Character-specific
/// pets remain per character; shared server-wide data such as Pet Insight groups is
/// propagated to every character of the same server.
/// </summary>
public static class PetCollectionStore
{
    /// <summary>
    /// Serializes each read-modify-write within this process; without it two concurrent Upserts
    /// could both read the old file, and the later write would drop the earlier one's changes.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "pet-collections.json");

    /// <summary>
    /// Example: name " Luna " on server 5 gives "5:LUNA", so case and surrounding spaces never
    /// split one character into two records; Read, Find and Upsert all match on this form.
    /// </summary>
    public static string Key(string name, int serverId) => $"{serverId}:{name.Trim().ToUpperInvariant()}";

    public static IReadOnlyList<PetCollectionCharacterSnapshot> LoadAll(string path)
    {
        lock (Gate)
        {
            var document = Read(path);
            ApplyServerSharedState(document.Characters);
            return document.Characters.Select(item => item.Clone()).ToArray();
        }
    }

    public static PetCollectionCharacterSnapshot? Find(string path, string name, int serverId)
    {
        var key = Key(name, serverId);
        // Going through LoadAll means the match already carries the server-wide merge; null when
        // no stored record has the key.
        return LoadAll(path).FirstOrDefault(item => Key(item.Name, item.ServerId) == key);
    }

    public static IReadOnlyList<int> LoadPinned(string path)
    {
        // Because SetPinned appends the newest pin at the end, this keeps the 12 most recent.
        lock (Gate) return Read(path).PinnedPetIds.TakeLast(12).ToArray();
    }

    public static void SetPinned(string path, int petId, bool pinned)
    {
        if (petId <= 0) return;
        lock (Gate)
        {
            var document = Read(path);
            // A file that could not be opened is left as it is rather than written over.
            if (document.Unreadable) return;
            // Removing before appending moves a re-pinned id to the end. Example: [3,7,9] with pin
            // 3 becomes [7,9,3], and unpinning just drops the id.
            document.PinnedPetIds.RemoveAll(id => id == petId);
            if (pinned) document.PinnedPetIds.Add(petId);
            // Over 12 entries, the oldest ones at the front are discarded.
            if (document.PinnedPetIds.Count > 12)
                document.PinnedPetIds = document.PinnedPetIds.TakeLast(12).ToList();
            Write(path, document);
        }
    }

    public static void Upsert(
        string path,
        Aion2CharacterInfo character,
        PetCollectionState collection,
        DateTime capturedAtUtc)
    {
        // A nameless character or an empty capture is ignored, so it cannot replace stored pets
        // with nothing.
        if (string.IsNullOrWhiteSpace(character.Name) || collection.Pets.Count == 0)
            return;

        lock (Gate)
        {
            var document = Read(path);
            if (document.Unreadable) return;
            var key = Key(character.Name, character.ServerId);
            // Read has already reduced the list to one record per key, so at most one match
            // exists.
            var existing = document.Characters.FirstOrDefault(item => Key(item.Name, item.ServerId) == key);
            if (existing == null)
            {
                existing = new PetCollectionCharacterSnapshot();
                document.Characters.Add(existing);
            }

            existing.Name = character.Name.Trim();
            existing.ServerId = character.ServerId;
            // LastSeenAtUtc is the time of storing, while LastCapturedAtUtc is the capture's own
            // time; duplicate removal and the freshest-record choice go by the captured time.
            existing.LastSeenAtUtc = DateTime.UtcNow;
            existing.LastCapturedAtUtc = capturedAtUtc.ToUniversalTime();
            existing.Collection = collection.Clone();
            // Must run after existing is filled in, because existing is one of the characters and
            // is the source being spread.
            ApplyIncomingServerState(document.Characters, existing);
            Write(path, document);
        }
    }

    private static void ApplyIncomingServerState(
        IReadOnlyList<PetCollectionCharacterSnapshot> characters,
        PetCollectionCharacterSnapshot source)
    {
        foreach (var target in characters.Where(item => item.ServerId == source.ServerId))
        {
            foreach (var (petId, progress) in source.Collection.Pets)
            {
                // Each server mate's shared pets are overwritten with the new capture's progress
                // even if its stored level was higher; character-specific pets of other characters
                // stay untouched.
                if (!PetCatalog.IsCharacterSpecific(petId))
                    target.Collection.Pets[petId] = progress.Clone();
            }
            target.Collection.InsightResources = new(source.Collection.InsightResources);
            target.Collection.InsightGroups = source.Collection.InsightGroups.Select(group => group.Clone()).ToList();
            target.Collection.InsightLocks = new(source.Collection.InsightLocks);
        }
    }

    private static void ApplyServerSharedState(IReadOnlyList<PetCollectionCharacterSnapshot> characters)
    {
        // Per server, the record with the latest LastCapturedAtUtc supplies insight resources and
        // locks for everyone on it.
        foreach (var group in characters.GroupBy(item => item.ServerId))
        {
            var freshest = group
                .OrderByDescending(item => item.LastCapturedAtUtc)
                .FirstOrDefault();
            if (freshest == null)
                continue;

            // For each shared pet id, the highest Level wins, with Souls breaking ties. Example:
            // level 5 with 10 souls against level 5 with 30 souls keeps the second.
            var pets = group
                .SelectMany(item => item.Collection.Pets)
                .Where(pair => !PetCatalog.IsCharacterSpecific(pair.Key))
                .GroupBy(pair => pair.Key)
                .ToDictionary(
                    grouped => grouped.Key,
                    grouped => grouped
                        .Select(pair => pair.Value)
                        .OrderByDescending(progress => progress.Level)
                        .ThenByDescending(progress => progress.Souls)
                        .First()
                        .Clone());

            // Insight groups merge by group id: highest Level, then Experience, and on a full tie
            // the one from the earliest seen character.
            var insightGroups = group
                .SelectMany(item => item.Collection.InsightGroups.Select(value => new
                {
                    item.LastSeenAtUtc,
                    Group = value,
                }))
                .GroupBy(item => item.Group.Group)
                .Select(grouped => grouped
                    .OrderByDescending(item => item.Group.Level)
                    .ThenByDescending(item => item.Group.Experience)
                    .ThenBy(item => item.LastSeenAtUtc)
                    .First().Group.Clone())
                .ToList();

            // Only merged shared pets are written over; each target's character-specific pets are
            // left as they were.
            foreach (var target in group)
            {
                foreach (var (petId, progress) in pets)
                    target.Collection.Pets[petId] = progress.Clone();
                target.Collection.InsightResources = new(freshest.Collection.InsightResources);
                target.Collection.InsightLocks = new(freshest.Collection.InsightLocks);
                target.Collection.InsightGroups = insightGroups
                    .Select(value => value.Clone())
                    .ToList();
            }
        }
    }

    private static Document Read(string path)
    {
        try
        {
            // A missing file is an ordinary empty document, not unreadable, so writers create it.
            if (!File.Exists(path)) return new Document();
            // A JSON null literal deserializes to null and becomes an empty document.
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Options) ?? new Document();
            document.Characters ??= [];
            document.PinnedPetIds ??= [];
            foreach (var character in document.Characters)
            {
                // Missing parts are filled so later loops and merges need no null checks.
                character.Collection ??= new PetCollectionState();
                character.Collection.Pets ??= [];
                // Progress is recalculated on load, before any merge compares Level and Souls.
                foreach (var progress in character.Collection.Pets.Values) progress.Recalculate();
            }
            // One record per name+server; the most recently captured one wins.
            document.Characters = document.Characters
                .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .GroupBy(item => Key(item.Name, item.ServerId), StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.LastCapturedAtUtc).First())
                .ToList();
            // Distinct keeps the first occurrence of each id, then only the last 12 survive.
            document.PinnedPetIds = document.PinnedPetIds.Distinct().TakeLast(12).ToList();
            return document;
        }
        // Damaged JSON reads as empty and is replaced on the next write; a file that is locked or
        // denied reads as unreadable, so the writers keep it.
        catch (JsonException) { return new Document(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new Document { Unreadable = true }; }
    }

    private static void Write(string path, Document document)
    {
        // IO and access errors while writing are swallowed, so callers get no signal that the save
        // did not happen.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            // The JSON goes to a sibling .tmp file that is then moved over the target, so a failed
            // write does not leave a half-written store.
            File.WriteAllText(temporary, JsonSerializer.Serialize(document, Options));
            File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed class Document
    {
        public List<PetCollectionCharacterSnapshot> Characters { get; set; } = [];

        public List<int> PinnedPetIds { get; set; } = [];

        /// <summary>
        /// Not serialized; only Read sets it, to stop writers from replacing a file it could not
        /// open.
        /// </summary>
        [JsonIgnore]
        public bool Unreadable { get; init; }
    }
}
