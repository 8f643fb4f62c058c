using System.Text.Json;

namespace AionDPS.Aion2.Pets;

/// <summary>
/// The pet cache from before pets were kept per character: one file holding one collection,
/// which belonged to the character saved last. It is read once, for that character, and set
/// aside so no other character inherits it.
/// </summary>
public static class LegacyPetCollectionMigration
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "pet-collection.json");

    public static bool TryLoad(Aion2SavedCharacter character, out PetCollectionState state, out DateTime observedAtUtc) =>
        TryLoad(DefaultPath, character, out state, out observedAtUtc);

    internal static bool TryLoad(string path, Aion2SavedCharacter character, out PetCollectionState state, out DateTime observedAtUtc)
    {
        state = new PetCollectionState();
        observedAtUtc = default;
        // The per-character store ignores a blank name, so the cache is kept for a later start.
        if (string.IsNullOrWhiteSpace(character.Name) || !File.Exists(path)) return false;
        try
        {
            var loaded = JsonSerializer.Deserialize<PetCollectionState>(File.ReadAllText(path));
            File.Move(path, path + ".migrated", true);
            if (loaded is null || loaded.Pets.Count == 0) return false;
            state = loaded;
            observedAtUtc = loaded.ObservedAtUtc ?? character.SavedAt.ToUniversalTime();
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
