/*
 * Tests the pet-collection feature from frame bytes to files. Static decoders turn bytes into
 * active-pet switches, soul gains, insight data and whole collection snapshots. A stateful decoder
 * and a radar consume observed frames. A session tracker counts gains against a baseline, and JSON
 * stores keep collections and sightings. Further tests cover the catalog, the map state sent to
 * the launcher and the one-time move of an old cache file. Frames come from hex strings stamped
 * with the fixed instant Now, and every file lives in a per-test temporary folder that Dispose
 * deletes.
 */
using System.Text.Json;
using AionDPS.Aion2;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Tests;

public sealed class PetsTests : IDisposable
{
    private static readonly DateTime Now = new(2026, 10, 15, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _folder = Directory.CreateTempSubdirectory("pets-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string TempFile(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// Wraps raw bytes as an observed frame with the Unknown family. The timestamp defaults to Now.
    /// </summary>
    private static Aion2ObservedFrame Frame(int opcode, string hex, DateTime? at = null) =>
        new(at ?? Now, opcode, OpcodeFamily.Unknown, Convert.FromHexString(hex), false);

    /// <summary>
    /// Recalculate runs after Level and Souls are set, so values derived from them match before the
    /// state is used.
    /// </summary>
    private static PetProgressState Progress(int level, int souls)
    {
        var progress = new PetProgressState { Level = level, Souls = souls };
        progress.Recalculate();
        return progress;
    }

    /// <summary>
    /// ToDictionary throws on a repeated PetId, so each helper call must list a pet only once.
    /// </summary>
    private static PetCollectionState Collection(params (int PetId, int Level, int Souls)[] pets) => new()
    {
        Pets = pets.ToDictionary(pet => pet.PetId, pet => Progress(pet.Level, pet.Souls))
    };

    [Fact]
    public void SelfCheckPasses() => Assert.True(PetCollectionSelfCheck.Run());

    [Theory]
    [InlineData("0B909131000057040000", true)]  // player 12689 switches to pet 1111
    [InlineData("0B909131000016050000", false)] // pet 1302 is not in the catalog
    [InlineData("0B9091310000570400", false)]   // truncated
    [InlineData("0B900000000057040000", false)] // no actor
    public void ActivePetSwitchNeedsAKnownPet(string hex, bool expected) =>
        Assert.Equal(expected, PetCollectionDecoder.TryDecodeActivePet(Convert.FromHexString(hex), out _, out _));

    [Theory]
    [InlineData("0D90014304000001000000", true)]                   // one gain for pet 1091
    [InlineData("0D90024304000001000000", false)]                  // count says two entries
    [InlineData("0D900243040000010000001605000001000000", false)]  // pet 1302 spoils the frame
    [InlineData("0D90014304000000000000", false)]                  // zero souls
    public void SoulGainsAreAllOrNothing(string hex, bool expected) =>
        Assert.Equal(expected, PetCollectionDecoder.TryDecodeSoulGains(Convert.FromHexString(hex), out _));

    [Theory]
    [InlineData("90E2000006030000", true)]
    [InlineData("90E2000006040000", false)]
    [InlineData("1A90000002010001", true)]
    [InlineData("1A90000002010002", false)]
    [InlineData("1A90000010010001", false)]
    public void InsightFramesKeepTheirRanges(string hex, bool expected)
    {
        var frame = Convert.FromHexString(hex);
        // The first byte selects the decoder: 0x90 goes to the preset reader and anything else to
        // the lock reader.
        var decoded = frame[0] == 0x90
            ? PetCollectionDecoder.TryDecodeInsightPreset(frame, out _)
            : PetCollectionDecoder.TryDecodeInsightLock(frame, out _);
        Assert.Equal(expected, decoded);
    }

    [Fact]
    public void ActivePetSwitchIsIgnoredWithoutALocalPlayer()
    {
        var decoder = new PetCollectionDecoder(Collection((1111, 1, 0)));

        // The frame decodes, but this decoder has no local player, so Accept returns false and
        // ActivePetId stays 0.
        Assert.False(decoder.Accept(Frame(0x0B90, "0B909131000057040000")));
        Assert.Equal(0, decoder.State.ActivePetId);
    }

    [Fact]
    public void SoulGainForAnUnownedPetIsReportedButNotApplied()
    {
        var decoder = new PetCollectionDecoder(Collection((1002, 1, 0)));

        // The frame is accepted and the gain is exposed, but the owned list has only 1002, so no
        // entry is created for 1091.
        Assert.True(decoder.Accept(Frame(0x0D90, "0D90014304000001000000")));

        Assert.Equal([new PetSoulGain(1091, 1)], decoder.LastSoulGains);
        Assert.False(decoder.State.Pets.ContainsKey(1091));
        // A rejected frame clears LastSoulGains, so it only ever holds the gains of the latest
        // Accept.
        Assert.False(decoder.Accept(Frame(0x1234, "1234")));
        Assert.Empty(decoder.LastSoulGains);
    }

    [Theory]
    [InlineData("0090EA0300000000")]                                // active pet 1002 owned by no entry
    [InlineData("00900000000002EA030000EA03000001000000EA030000EA0300000100000000")] // 1002 listed twice
    [InlineData("00900000000001EA030000EA03000004000000")]          // level 4
    public void CollectionSnapshotRejectsInconsistentLists(string hex) =>
        Assert.False(PetCollectionDecoder.TryDecode(Convert.FromHexString(hex), Now, out _));

    [Fact]
    public void CollectionSnapshotWithoutInsightStillDecodes()
    {
        // The snapshot yields pet 1002 at level 2 with 9 souls, and with no insight section
        // InsightGroups is empty instead of the decode failing.
        Assert.True(PetCollectionDecoder.TryDecode(Convert.FromHexString("00900000000001EA030000EA0300000200000001EA03000009000000"), Now, out var state));

        Assert.Equal(2, state!.Pets[1002].Level);
        Assert.Equal(9, state.Pets[1002].Souls);
        Assert.Empty(state.InsightGroups);
    }

    /// <summary>
    /// Builds a position frame in this order: the opcode as two bytes, high byte first; the entity
    /// id as a 7-bit varint, low group first, with the high bit marking that more bytes follow
    /// (4564 becomes D4 23); two zero bytes for 0x1A37 only; then x and y scaled by 100 and z as
    /// floats in the machine's byte order.
    /// </summary>
    private static byte[] RadarPosition(int opcode, int entityId, double x, double y)
    {
        List<byte> bytes = [(byte)(opcode >> 8), (byte)opcode];
        for (var value = entityId; ; value >>= 7)
        {
            bytes.Add((byte)(value < 0x80 ? value : (value & 0x7F) | 0x80));
            if (value < 0x80) break;
        }
        if (opcode == 0x1A37) bytes.AddRange(new byte[2]);
        bytes.AddRange(BitConverter.GetBytes((float)(x * 100)));
        bytes.AddRange(BitConverter.GetBytes((float)(y * 100)));
        bytes.AddRange(BitConverter.GetBytes(0f));
        return [.. bytes];
    }

    /// <summary>
    /// The 0x2A38 frame carries entity 4564, the same id passed as Accept's second argument, at
    /// (100, 100). Each monster follows as a 0x1A37 frame.
    /// </summary>
    private static PetRadarDecoder RadarWith(params (int Entity, double X, double Y)[] monsters)
    {
        var radar = new PetRadarDecoder();
        radar.Accept(new(Now, 0x2A38, OpcodeFamily.Unknown, RadarPosition(0x2A38, 4564, 100, 100), false), 4564);
        foreach (var (entity, x, y) in monsters)
            radar.Accept(new(Now, 0x1A37, OpcodeFamily.Unknown, RadarPosition(0x1A37, entity, x, y), false), 4564);
        return radar;
    }

    [Fact]
    public void RadarListsOnlyCataloguedPetSourcesNearby()
    {
        // The monsters sit 10, 20 and 200 units east of (100, 100). Entity 2 maps to template 999,
        // entity 3 is the far one, and only entity 1 is listed.
        var radar = RadarWith((1, 110, 100), (2, 120, 100), (3, 300, 100));
        int? Template(int entity) => entity switch { 1 => 2100179, 2 => 999, 3 => 2100078, _ => null };

        var snapshot = radar.Snapshot(Now, Template);

        var monster = Assert.Single(snapshot.Monsters);
        Assert.Equal((1, 1210, 105), (monster.EntityId, monster.PetId, monster.SoulsNeeded));
        // Directly along +x gives a bearing of 90°, checked to three decimals.
        Assert.Equal(90, monster.BearingDegrees, 3);
    }

    [Fact]
    public void RadarForgetsEverythingOnMapChange()
    {
        var radar = RadarWith((1, 110, 100));
        // The first snapshot records map 1010. Asking again with 1110 clears the position and
        // every monster.
        radar.Snapshot(Now, _ => 2100179, currentMapId: 1010);

        var moved = radar.Snapshot(Now, _ => 2100179, currentMapId: 1110);

        Assert.Null(moved.X);
        Assert.Empty(moved.Monsters);
        // With −1 as the second argument, Accept refuses the position frame.
        Assert.False(radar.Accept(new(Now, 0x2A38, OpcodeFamily.Unknown, RadarPosition(0x2A38, 4564, 100, 100), false), -1));
    }

    [Fact]
    public void SessionCountsOnlyGainsAfterTheBaseline()
    {
        var tracker = new PetSessionTracker();
        // An empty first capture starts no session.
        tracker.Observe("1:HERO", new PetCollectionState(), Now);
        Assert.Empty(tracker.SnapshotAll());

        // The capture with 10 souls becomes the baseline, and the gain of 2 is then counted
        // directly.
        tracker.Observe("1:HERO", Collection((1002, 1, 10)), Now);
        tracker.ObserveGains("1:HERO", [new PetSoulGain(1002, 2)], Collection((1002, 1, 12)), Now.AddMinutes(1));
        // The capture after the gains adds only what is new; a drop counts as nothing.
        tracker.Observe("1:HERO", Collection((1002, 1, 15), (1003, 0, 1)), Now.AddMinutes(2));
        // The trace gives 2 (gain) + 3 (12 to 15) + 1 (new pet 1003), and the drop to 4 adds
        // nothing, so 6 in all. Pet 1002 alone gets 2 + 3 = 5.
        tracker.Observe("1:HERO", Collection((1002, 1, 4), (1003, 0, 1)), Now.AddMinutes(3));

        var session = Assert.Single(tracker.SnapshotAll());
        Assert.Equal(2 + 3 + 1, session.Souls);
        Assert.Equal(5, session.Pets[1002].Souls);
        Assert.Equal(0, session.NewPets);

        // Gains that come before any capture leave no empty baseline behind.
        var early = new PetSessionTracker();
        early.ObserveGains("2:ANA", [new PetSoulGain(1002, 2)], new PetCollectionState(), Now);
        early.Observe("2:ANA", Collection((1002, 1, 40)), Now.AddMinutes(1));
        // The early gain of 2 counts, while the first capture at 40 only sets the baseline and
        // adds none of its 40 souls.
        Assert.Equal(2, Assert.Single(early.SnapshotAll()).Souls);
    }

    [Theory]
    [InlineData("  Ana", 3, "3:ANA")]
    [InlineData("ana ", 3, "3:ANA")]
    [InlineData("Ana", 4, "4:ANA")]
    public void StoreKeysIgnoreCaseAndSpaces(string name, int serverId, string expected) =>
        Assert.Equal(expected, PetCollectionStore.Key(name, serverId));

    [Fact]
    public void StoreSkipsEmptyCapturesAndSurvivesABrokenFile()
    {
        var path = TempFile("pet-collections.json");
        var hero = new Aion2CharacterInfo(1, "Hero", 1, 45, [], Now, false, ServerId: 3);
        // An empty collection is not written, so no file is created.
        PetCollectionStore.Upsert(path, hero, new PetCollectionState(), Now);
        Assert.False(File.Exists(path));

        File.WriteAllText(path, "{ not json");
        // A corrupt file loads as empty instead of throwing, and the next Upsert writes over it.
        Assert.Empty(PetCollectionStore.LoadAll(path));
        PetCollectionStore.Upsert(path, hero, Collection((1002, 2, 3)), Now);

        // Find matches the name in any case but needs the same server id.
        Assert.Equal(2, PetCollectionStore.Find(path, "HERO", 3)?.Collection.Pets[1002].Level);
        Assert.Null(PetCollectionStore.Find(path, "Hero", 4));

        // While another process holds the file, writes leave it as it is.
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            PetCollectionStore.Upsert(path, hero with { Name = "Ana" }, Collection((1003, 1, 5)), Now);
            PetCollectionStore.SetPinned(path, 1003, true);
        }
        Assert.Equal(["Hero"], PetCollectionStore.LoadAll(path).Select(item => item.Name));
    }

    /// <summary>
    /// A fixed sighting at (x, 100), last seen at the given time.
    /// </summary>
    private static PetRadarMonster Sighted(double x, DateTime seen) =>
        new(1, 2100179, 1210, "Kobold Scout", x, 100, 10, 90, seen, false, 105);

    [Fact]
    public void SightingsMergeNearbySpotsAndNeedAMap()
    {
        var path = TempFile("pet-sightings.json");
        // Map 0 records nothing, so no file appears.
        PetSightingStore.Observe(path, 0, [Sighted(100, Now)]);
        Assert.False(File.Exists(path));

        PetSightingStore.Observe(path, 1010, [Sighted(100, Now)]);
        PetSightingStore.Observe(path, 1010, [Sighted(101, Now.AddSeconds(10))]); // small nudge: kept
        PetSightingStore.Observe(path, 1010, [Sighted(105, Now.AddSeconds(20))]); // moved: updated
        PetSightingStore.Observe(path, 1010, [Sighted(130, Now.AddSeconds(30))]); // another spot

        var sightings = PetSightingStore.Load(path);
        // A move of 1 unit keeps the spot, a move of 5 updates it to x 105 and its time to +20 s,
        // and a move of 25 adds a second spot. Load returns the newest first.
        Assert.Equal([130d, 105d], sightings.Select(item => item.X));
        Assert.Equal(Now.AddSeconds(20), sightings[1].LastSeenAtUtc);

        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            PetSightingStore.Observe(path, 1010, [Sighted(300, Now.AddSeconds(40))]);
        // The locked file is left alone, so the spot at 300 is not added.
        Assert.Equal(2, PetSightingStore.Load(path).Count);
    }

    [Theory]
    [InlineData(2_650_000, true, "rift")]
    [InlineData(2_650_000, false, "abyss")]
    [InlineData(2_700_000, false, "world")]
    [InlineData(2_599_999, false, "world")]
    public void SourceCategoryPrefersDungeons(int id, bool inDungeon, string expected) =>
        Assert.Equal(expected, PetCatalog.SourceCategory(new PetSourceEntry { Id = id, DungeonIds = inDungeon ? [1] : [] }));

    [Fact]
    public void CatalogFindsAndMisses()
    {
        Assert.True(PetCatalog.IsCharacterSpecific(1001));
        Assert.False(PetCatalog.IsCharacterSpecific(1002));
        Assert.False(PetCatalog.IsCharacterSpecific(999));
        Assert.Empty(PetCatalog.SourcesFor(999));
        Assert.Contains(PetCatalog.SourcesFor(1210), source => source.Id == 2100179);
        // An empty state's CollectionTotal is the catalog size minus one.
        Assert.Equal(PetCatalog.All.Count - 1, new PetCollectionState().CollectionTotal);
    }

    [Fact]
    public async Task MapStatePlacesTheRadarOnlyOnItsRegionAndTheLayerOnItsMap()
    {
        var maps = new Aion2MapDatabase();
        await maps.RefreshAsync("verteron");
        IReadOnlyList<PetRadarMonster> monsters = [Sighted(-534, Now)];

        // The launcher state is serialized and parsed back, so the checks read it as the launcher
        // will receive it.
        using var onMap = JsonDocument.Parse(JsonSerializer.Serialize(
            maps.LauncherState("verteron", 1010, -534, 686, Now, monsters, "https://assets.test")));
        using var elsewhere = JsonDocument.Parse(JsonSerializer.Serialize(
            maps.LauncherState("verteron", 1110, -534, 686, Now, monsters, "https://assets.test")));

        Assert.Equal(1, onMap.RootElement.GetProperty("monsters").GetArrayLength());
        Assert.NotEqual(JsonValueKind.Null, onMap.RootElement.GetProperty("player").ValueKind);
        // With map 1110 the radar monsters and player are empty or null, but the stored sighting
        // still appears as a layer point.
        var point = Assert.Single(elsewhere.RootElement.GetProperty("layer").GetProperty("points").EnumerateArray());
        Assert.Equal("Kobold Scout", point.GetProperty("Name").GetString());
        // The layer point and the radar monster end up with the same X, so both go through the
        // same coordinate mapping.
        Assert.Equal(onMap.RootElement.GetProperty("monsters")[0].GetProperty("X").GetDouble(), point.GetProperty("X").GetDouble());
        Assert.Equal(0, elsewhere.RootElement.GetProperty("monsters").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, elsewhere.RootElement.GetProperty("player").ValueKind);
    }

    [Fact]
    public void OldPetCacheMovesOnceToTheSavedCharacter()
    {
        // The old single file holds one collection with pet 7, saved as the serialized state
        // itself.
        var path = TempFile("pet-collection.json");
        var observed = new DateTime(2026, 11, 10, 20, 0, 0, DateTimeKind.Utc);
        var cached = new PetCollectionState { ObservedAtUtc = observed };
        cached.Pets[7] = new PetProgressState();
        File.WriteAllText(path, JsonSerializer.Serialize(cached));
        var saved = new Aion2SavedCharacter("Ana", 3, 1, 45, observed, 0, 0, [], [], []);

        // A blank name cannot be stored per character, so the cache waits for a later start.
        Assert.False(LegacyPetCollectionMigration.TryLoad(path, saved with { Name = " " }, out _, out _));
        // A named character takes over the pets and the observation time.
        Assert.True(LegacyPetCollectionMigration.TryLoad(path, saved, out var state, out var at));
        Assert.Equal([7], state.Pets.Keys);
        Assert.Equal(observed, at);
        // A second load fails, so the cache is only handed over once.
        Assert.False(LegacyPetCollectionMigration.TryLoad(path, saved, out _, out _));
    }
}
