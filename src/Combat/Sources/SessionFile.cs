using System.Text.Json;
using AionDPS.Aion2;

namespace AionDPS.Combat.Sources;

/// <summary>Saves and loads the meter's session files (*.aiondps): the recorded events as JSON.</summary>
public static class SessionFile
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "sessions");

    public static void Save(
        string path,
        IReadOnlyList<DamageEvent> events,
        IReadOnlyList<AvoidEvent> avoids,
        IReadOnlyList<KillEvent> kills,
        IReadOnlyDictionary<int, string> names,
        Aion2DirectorySnapshot? directory,
        IReadOnlyList<ConsumableEvent>? consumables)
    {
        var session = new LoadedSession
        {
            SavedAt = DateTime.Now,
            Events = events,
            Avoids = avoids,
            Kills = kills,
            Names = names,
            Directory = directory,
            Consumables = consumables,
        };
        File.WriteAllText(path, JsonSerializer.Serialize(session));
    }

    /// <summary>Throws JsonException for malformed JSON and InvalidDataException for JSON that is no session.</summary>
    public static LoadedSession Load(string path)
    {
        var session = JsonSerializer.Deserialize<LoadedSession>(File.ReadAllText(path));
        if (session?.Events is null || session.Avoids is null || session.Kills is null || session.Names is null)
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a session file.");
        return session;
    }

    public sealed class LoadedSession
    {
        public DateTime SavedAt { get; init; }
        public IReadOnlyList<DamageEvent> Events { get; init; } = null!;
        public IReadOnlyList<AvoidEvent> Avoids { get; init; } = null!;
        public IReadOnlyList<KillEvent> Kills { get; init; } = null!;
        public IReadOnlyList<ConsumableEvent>? Consumables { get; init; }
        public IReadOnlyDictionary<int, string> Names { get; init; } = null!;
        public Aion2DirectorySnapshot? Directory { get; init; }
    }
}
