/*
 * Runs an offline self-check of the pet collection features. It feeds hand-built and hex-encoded
 * packets to the decoders, writes and reads throwaway JSON files, queries the catalogues, and
 * compares each result with fixed expected values. Each check becomes a boolean, and all of them
 * are combined into one pass flag that is printed with a per-check breakdown and returned. One
 * collection decoder is shared by the early checks, so its state after the snapshot, soul-gain,
 * switch, preset and lock packets carries forward into the session-tracker check at the end.
 */
using AionDPS.Aion2.Protocol;
using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Pets;

/// <summary>
/// Self-check for pet collection decoding, storage, catalogue, radar, map and
/// session tracking using synthetic packets. Requires no game session.
/// </summary>
public static class PetCollectionSelfCheck
{
    /// <summary>
    /// Returns true only when every individual check holds; the summary line is printed whether it
    /// passes or fails.
    /// </summary>
    public static bool Run()
    {
        // A fixed UTC timestamp keeps the run reproducible; later packets are offset from it by
        // seconds or minutes so their order is explicit.
        var now = new DateTime(2026, 10, 15, 12, 0, 0, DateTimeKind.Utc);
        var snapshot = BuildPacket();
        var decoder = new PetCollectionDecoder();
        var accepted = decoder.Accept(new(now, PetCollectionDecoder.CollectionOpcode, OpcodeFamily.Unknown,
            snapshot, false));
        // Pet 1002 at level 1 with 9 souls is expected to need 25, leaving ToNext 16 (25 − 9). Pet
        // 1015 appears only in the soul list, so it is expected at level 0. Pet 1111 at level 3 is
        // expected to have no Next value.
        var captureValues = accepted
            && decoder.State.ActivePetId == 1002
            && decoder.State.Pets.Count == 3
            && decoder.State.Pets[1002].Level == 1
            && decoder.State.Pets[1002].Souls == 9
            && decoder.State.Pets[1002].Next == 25
            && decoder.State.Pets[1002].ToNext == 16
            && decoder.State.Pets[1002].ToMax == 91
            && decoder.State.Pets[1015].Level == 0
            && decoder.State.Pets[1015].ToMax == 101
            && decoder.State.Pets[1111].Level == 3
            && decoder.State.Pets[1111].Next is null
            && decoder.State.InsightResources.GetValueOrDefault(1) == 800
            && decoder.State.InsightGroups is [{ Group: 2, Level: 7, Experience: 5700 }]
            && decoder.State.InsightGroups[0].Presets is [{ Preset: 1 }]
            && decoder.State.InsightGroups[0].Presets[0].Slots is
            [{ Slot: 0, Tier: 3, StatId: 199, Value: 25, Flags: 0 }] slot
            && slot[0].HasMarker;
        // The snapshot is cloned so the corruption below leaves the original bytes untouched.
        var malformed = (byte[])snapshot.Clone();
        // Tracing BuildPacket, index 11 is the first byte of the repeated id in the first
        // owned-pet entry. Overwriting it makes the two copies of 1002 disagree, and TryDecode is
        // expected to reject the whole packet.
        malformed[11] = 255;
        var malformedRejected = !PetCollectionDecoder.TryDecode(malformed, now, out _);

        var gainBytes = Convert.FromHexString("0D90014304000001000000");
        // The gain must be reported as exactly one entry for pet 1091 with one soul.
        var gained = decoder.Accept(new(now.AddSeconds(1), PetCollectionDecoder.SoulGainOpcode, OpcodeFamily.Unknown,
            gainBytes, true))
            && decoder.LastSoulGains.Count == 1 && decoder.LastSoulGains[0] == new PetSoulGain(1091, 1);
        var switchBytes = Convert.FromHexString("0B909131000057040000");
        // The switch is accepted only because localPlayerId matches the id this check expects,
        // 12689. The next check replays the same bytes for another player.
        var switched = decoder.Accept(new(now.AddSeconds(2), PetCollectionDecoder.ActivePetOpcode, OpcodeFamily.Unknown,
            switchBytes, false), localPlayerId: 12689) && decoder.State.ActivePetId == 1111;
        // Replaying the switch for a different local player must be refused and leave the active
        // pet at 1111.
        var otherPlayerIgnored = !decoder.Accept(new(now.AddSeconds(3), PetCollectionDecoder.ActivePetOpcode,
            OpcodeFamily.Unknown, switchBytes, false), localPlayerId: 99999) && decoder.State.ActivePetId == 1111;
        var presetBytes = Convert.FromHexString("90E2000006020000");
        var presetSelected = decoder.Accept(new(now.AddSeconds(4), PetCollectionDecoder.InsightPresetOpcode, OpcodeFamily.Unknown,
            presetBytes, false)) && decoder.State.ActiveInsightPreset == 2;
        var lockBytes = Convert.FromHexString("1A90000002010001");
        var lockEchoBytes = Convert.FromHexString("1A90000002010000");
        // Both lock packets address the same key, built from the arguments 2, 1 and 0.
        var lockKey = PetCollectionDecoder.InsightLockKey(2, 1, 0);
        var locked = decoder.Accept(new(now.AddSeconds(5), PetCollectionDecoder.InsightLockOpcode, OpcodeFamily.Unknown,
            lockBytes, false)) && decoder.State.InsightLocks.GetValueOrDefault(lockKey);
        // The echo differs from the lock only in its last byte. It is expected to keep the key
        // present with a false value rather than remove it.
        var unlocked = decoder.Accept(new(now.AddSeconds(6), PetCollectionDecoder.InsightLockOpcode,
            OpcodeFamily.Unknown, lockEchoBytes, false))
            && decoder.State.InsightLocks.TryGetValue(lockKey, out var unlockedValue) && !unlockedValue;

        // A GUID in the temp file name keeps concurrent runs from sharing a store file.
        var path = Path.Combine(Path.GetTempPath(), $"a2overlay-pets-{Guid.NewGuid():N}.json");
        bool pinPersistence;
        bool serverStatePreservesClientProgress;
        try
        {
            // Pins ids 1001 through 1014, fourteen in all, in ascending order.
            for (var id = 1001; id <= 1014; id++)
            {
                PetCollectionStore.SetPinned(path, id, true);
            }
            var pinned = PetCollectionStore.LoadPinned(path);
            // Only twelve pins are expected to survive, 1003 through 1014. This means the two
            // earliest pins are dropped.
            pinPersistence = pinned.Count == 12 && pinned[0] == 1003 && pinned[^1] == 1014;

            // Hero is the older snapshot: pet 1002 at level 1, resource 800, and insight group 2
            // at level 7.
            var fromHero = new PetCollectionState
            {
                Pets = new Dictionary<int, PetProgressState>
                {
                    [1001] = Progress(1, 8),
                    [1002] = Progress(1, 9)
                },
                InsightResources = new Dictionary<int, int> { [1] = 800 },
                InsightGroups =
                [
                    new() { Group = 2, Level = 7, Experience = 5700 }
                ]
            };
            // Alt is newer and disagrees on purpose: pet 1002 is higher, pet 1001 is lower, and
            // the resource and group values differ.
            var fromAlt = new PetCollectionState
            {
                Pets = new Dictionary<int, PetProgressState>
                {
                    [1001] = Progress(0, 1),
                    [1002] = Progress(2, 30)
                },
                InsightResources = new Dictionary<int, int> { [1] = 750 },
                InsightGroups =
                [
                    new() { Group = 2, Level = 8, Experience = 100 }
                ]
            };
            // Alt is upserted one minute after Hero, so its timestamp is the later of the two.
            PetCollectionStore.Upsert(path, new Aion2CharacterInfo(1, "Hero", 1, 45, Array.Empty<Aion2EquippedItem>(),
                now, DungeonSubmitted: false, MapId: 1401), fromHero, now);
            PetCollectionStore.Upsert(path, new Aion2CharacterInfo(2, "Alt", 1, 45, Array.Empty<Aion2EquippedItem>(),
                now, DungeonSubmitted: false, MapId: 1401), fromAlt, now.AddMinutes(1));
            var rows = PetCollectionStore.LoadAll(path);
            var hero = rows.Single(item => item.Name == "Hero");
            var alt = rows.Single(item => item.Name == "Alt");
            // The expected merge takes the higher pet 1002 level (2) for both characters. Each
            // keeps its own pet 1001 souls (8 and 1). Hero ends with the later insight level 8 and
            // resource 750.
            serverStatePreservesClientProgress =
                hero.Collection.Pets[1002].Level == 2
                && alt.Collection.Pets[1002].Level == 2
                && hero.Collection.Pets[1001].Souls == 8
                && alt.Collection.Pets[1001].Souls == 1
                && hero.Collection.InsightGroups.Single().Level == 8
                && hero.Collection.InsightResources.GetValueOrDefault(1) == 750;
        }
        finally
        {
            // Cleanup ignores only IOException, so a locked file does not turn a passing run into
            // an exception.
            try { File.Delete(path); } catch (IOException) { }
        }

        // Counts are lower bounds, so adding catalogue entries does not break the check.
        var catalogueCountsAndSources =
            PetCatalog.All.Count >= 209
            && PetCatalog.All.ContainsKey(1001)
            && PetCatalog.AllSources.Count >= 468
            && PetCatalog.SourcesFor(1136).Any(source => source.Name == "Rafflesia");
        var catalogueSourceKinds =
            PetCatalog.SourceCategory(PetCatalog.AllSources[2600061]) == "abyss"
            && PetCatalog.SourceCategory(PetCatalog.AllSources[2100078]) == "world"
            && PetCatalog.AllSources.Values.Any(source => source.DungeonIds.Length > 0 && PetCatalog.SourceCategory(source) == "rift");
        // The global language is saved here and restored afterwards, because the localization
        // checks change it.
        var previousLanguage = Aion2NameLocalization.Language;
        Aion2NameLocalization.Language = "pt";
        // With Portuguese selected, Name stays in English while DisplayName is localized.
        var localizedValuesAndFallback =
            PetCatalog.All[1001].Name == "Black Dragon"
            && PetCatalog.All[1001].DisplayName == "Dragão Negro"
            && PetCatalog.AllSources[2600061].Name == "Abyss Coradon"
            && PetCatalog.AllSources[2600061].DisplayName == "Coradon do Abismo";
        // Under English, DisplayName falls back to the English Name.
        Aion2NameLocalization.Language = "en";
        localizedValuesAndFallback &=
            PetCatalog.All[1001].DisplayName == "Black Dragon"
            && PetCatalog.AllSources[2600061].DisplayName == "Abyss Coradon";
        Aion2NameLocalization.Language = previousLanguage;

        // Expected rollover: level 1 with 49 souls becomes level 2 with 24 souls. That leaves Next
        // 75, ToNext 51 (75 − 24), and ToMax also 51.
        var progress = Progress(1, 49);
        var progressValues = progress.Level == 2 && progress.Souls == 24
            && progress.Next == 75 && progress.ToNext == 51 && progress.ToMax == 51;

        var radar = new PetRadarDecoder();
        var fixTime = now.AddMinutes(2);
        var localFix = Convert.FromHexString(
            "2A38D423011392010C20A1071027000000000000B1827D42A1010000D4230C0250" +
            "C3000071B850C7201C864700C83046");
        var monsterFix = Convert.FromHexString(
            "1A3796A5010000CE5A55C7A4E3894700F030463E99");
        var noHeading = Convert.FromHexString("0238D423000250C3009A00D423BD599A439E550100");
        // All three packets share one timestamp and the local player id 4564. Every one of them
        // must be accepted.
        var radarAccepted = radar.Accept(new(fixTime, 0x2A38,
            OpcodeFamily.Unknown, localFix, false), localPlayerId: 4564)
            && radar.Accept(new(fixTime, 0x1A37, OpcodeFamily.Unknown,
                monsterFix, false), localPlayerId: 4564)
            && radar.Accept(new(fixTime, 0x0238, OpcodeFamily.Unknown,
                noHeading, false), localPlayerId: 4564);
        // The resolver maps entity 21142 to 2100179 and every other entity to null.
        var radarSnapshot = radar.Snapshot(fixTime, entity => entity == 21142 ? 2100179 : null);
        // The expected fix position and heading come from the packets above. Exactly one monster
        // must resolve to pet 1210.
        var radarPackets =
            radarAccepted
            && Math.Abs(radarSnapshot.X.GetValueOrDefault() - (-534.3244)) < 0.001
            && Math.Abs(radarSnapshot.Y.GetValueOrDefault() - 686.6425) < 0.001
            && Math.Abs(radarSnapshot.HeadingDegrees.GetValueOrDefault() - 38.70108) < 0.001
            && radarSnapshot.Monsters is [{ PetId: 1210 }];
        var sourceComplete = new Dictionary<int, PetProgressState>
        {
            [1210] = Progress(3, 75)
        };
        // When pet 1210 is at the progress given here, its monster is expected to be left out of
        // the snapshot.
        var selectedCompleteHidden = radar
            .Snapshot(fixTime, entity => entity == 21142 ? 2100179 : null, sourceComplete)
            .Monsters.Count == 0;
        var incompleteSource = new Dictionary<int, PetProgressState>
        {
            [1210] = Progress(2, 26)
        };
        // Pet 1210 at level 2 with 26 souls is incomplete, and it is also passed in the pinned
        // set.
        var pinnedOverride = radar.Snapshot(fixTime,
            entity => entity == 21142 ? 2100179 : null, incompleteSource, new HashSet<int> { 1210 });
        // 49 is the 75 souls needed at level 2 minus the 26 held. The entry must be flagged as
        // pinned.
        var pinnedIncomplete = pinnedOverride.Monsters is
            [{ Pinned: true, SoulsNeeded: 49 }];

        var walking = new PetRadarDecoder();
        var walkTime = fixTime.AddSeconds(30);
        // The local player stands at (100, 100). In the first move the monster is 149 units away
        // along x.
        var walkLocal = BuildRadarPosition(10808, 4564, 100, 100, true);
        var walkMonster = BuildRadarPosition(6711, 21142, 249, 100, false);
        var walkAccepted = walking.Accept(new(walkTime, 0x2A38, OpcodeFamily.Unknown,
            walkLocal, false), localPlayerId: 4564)
            && walking.Accept(new(walkTime, 0x1A37, OpcodeFamily.Unknown,
                walkMonster, false), localPlayerId: 4564);
        var walkingListed = walkAccepted
            && walking.Snapshot(walkTime, entity => entity == 21142 ? 2100179 : null).Monsters.Count == 1;

        // The monster moves to x = 251, which is 151 units away. The summary labels this check
        // radius150.
        walking.Accept(new(walkTime.AddSeconds(1), 0x1A37, OpcodeFamily.Unknown,
            BuildRadarPosition(6711, 21142, 251, 100, false), false), localPlayerId: 4564);
        var outOfRangeSnapshot = walking.Snapshot(walkTime.AddSeconds(1), entity => entity == 21142 ? 2100179 : null);
        var outOfRangeHidden = walkingListed && outOfRangeSnapshot.Monsters.Count == 0;

        var stationary = new PetRadarDecoder();
        var stationaryTime = fixTime.AddMinutes(1);
        var stationaryLocal = BuildRadarPosition(10808, 4564, 100, 100, true);
        var stationaryMonster = BuildRadarPosition(6711, 21142, 110, 100, false);
        // The monster fix arrives six seconds after the local fix and only 10 units away. It must
        // still be listed.
        var stationaryAccepted = stationary.Accept(new(stationaryTime, 0x2A38,
            OpcodeFamily.Unknown, stationaryLocal, false), localPlayerId: 4564)
            && stationary.Accept(new(stationaryTime.AddSeconds(6), 0x1A37, OpcodeFamily.Unknown,
                stationaryMonster, false), localPlayerId: 4564);
        var stationaryListed = stationaryAccepted
            && stationary.Snapshot(stationaryTime.AddSeconds(6),
                entity => entity == 21142 ? 2100179 : null).Monsters.Count == 1;

        var verteron = PetMapCatalog.Find(1010);
        // Projects a world point onto a 4096 × 4096 image for map 1010. The expected pixel results
        // are checked below.
        var verteronProjection = PetMapCatalog.TryProject(verteron, 4096, 4096,
            -602.0874609375, 715.714140625, out var verteronX, out var verteronY);
        // Id 999999 is expected to have no map entry.
        var mapCatalog = verteron.Key == "verteron"
            && verteron.TileSet == "World_L_A"
            && verteron.NativeGrid == 8
            && verteron.MapWidth == 16384
            && PetMapCatalog.Find(1110)?.Key == "altgard"
            && PetMapCatalog.Find(20)?.Key == "reshanta"
            && PetMapCatalog.Find(22)?.TileSet == "Abyss_Reshanta_C"
            && PetMapCatalog.Find(999999) is null
            && verteronProjection
            && Math.Abs(verteronX - 1746.95626953125) < 0.001
            && Math.Abs(verteronY - 2405.8570703125) < 0.001;

        var mapData = new Aion2MapDatabase();
        var assetRouteBase = "https://map-assets.a2overlay.local/api/game-data/assets";
        // With every snapshot argument null, the serialized launcher state must still contain the
        // asset route base.
        var mapStateRoutedWithoutSnapshot = JsonSerializer
            .Serialize(mapData.LauncherState("verteron", null, null, null, null,
                null, assetRouteBase))
            .Contains(assetRouteBase, StringComparison.Ordinal);

        var sightingPath = Path.Combine(Path.GetTempPath(), $"a2overlay-pet-sightings-{Guid.NewGuid():N}.json");
        bool sightingPersistence;
        try
        {
            // The same sightings are observed twice. Load must return a single record for map 42
            // and pet 1210.
            PetSightingStore.Observe(sightingPath, 42, pinnedOverride.Monsters);
            PetSightingStore.Observe(sightingPath, 42, pinnedOverride.Monsters);
            var sightings = PetSightingStore.Load(sightingPath);
            sightingPersistence = sightings is
                [{ MapId: 42, PetId: 1210 }];
        }
        finally
        {
            try { File.Delete(sightingPath); } catch (IOException) { }
        }

        // Sixteen seconds after the first radar fix, the last position is expected to remain.
        // FixAgeMs must reflect the age, and the monster list must be empty.
        var expiredRadar = radar.Snapshot(fixTime.AddSeconds(16), entity => entity == 21142 ? 2100179 : null);
        var lastFixKept =
            Math.Abs(expiredRadar.X.GetValueOrDefault() - (-534.3244)) < 0.001
            && Math.Abs(expiredRadar.Y.GetValueOrDefault() - 686.6425) < 0.001
            && expiredRadar.FixAgeMs >= 16_000
            && expiredRadar.Monsters.Count == 0;

        // The first Observe records a baseline for key 1:HERO. The second one reports the changes
        // made to the copy.
        var tracker = new PetSessionTracker();
        tracker.Observe("1:HERO", decoder.State, now);
        var changed = decoder.State.Clone();
        // Recalculate runs after each edit so the derived progress fields match the new level and
        // souls.
        changed.Pets[1002].Souls += 2;
        changed.Pets[1002].Recalculate();
        changed.Pets[1015].Level = 1;
        changed.Pets[1015].Souls = 5;
        changed.Pets[1015].Recalculate();
        tracker.Observe("1:HERO", changed, now.AddMinutes(1));
        var sessions = tracker.SnapshotAll();
        var session = sessions.Single();
        // Three souls are expected: 2 for pet 1002 and 1 for pet 1015 (from 4 to 5). Pet 1015
        // reaching level 1 must count as a new pet, not as a level-up.
        var sessionAttribution = session.Souls == 3
            && session.Recent.Count == 2
            && session.Recent.Any(item => item.PetId == 1015 && item.NewLevel == 1 && item.NewPet)
            && session.NewPets == 1 && session.LevelUps == 0;

        // Every check must hold. Short-circuiting here is harmless because each check was already
        // evaluated above.
        var passed = malformedRejected && gained && switched && otherPlayerIgnored && presetSelected
            && locked && unlocked && catalogueSourceKinds
            && catalogueCountsAndSources && localizedValuesAndFallback
            && captureValues && progressValues && mapCatalog && mapStateRoutedWithoutSnapshot
            && pinPersistence && serverStatePreservesClientProgress && radarPackets
            && sightingPersistence && selectedCompleteHidden && pinnedIncomplete
            && lastFixKept && walkingListed && outOfRangeHidden && stationaryListed && sessionAttribution;
        Console.WriteLine($"[selftest] pet collection: {(passed ? "ok" : "FAIL")} " +
                          $"(snapshot={captureValues}, soulGain={gained}, rollover={progressValues}, " +
                          $"activePet={switched}, otherPlayer={otherPlayerIgnored}, preset={presetSelected}, lock={locked}, " +
                          $"unlock={unlocked}, corrupt={malformedRejected}, pins={pinPersistence}, " +
                          $"serverSharing={serverStatePreservesClientProgress}, catalogue={PetCatalog.All.Count}, " +
                          $"sources={PetCatalog.AllSources.Count}, sourceCategories={catalogueSourceKinds}, localized={localizedValuesAndFallback}, " +
                          $"session={sessionAttribution}, radar={radarPackets}, radius150={outOfRangeHidden}, " +
                          $"stationary={stationaryListed}, excludesComplete={selectedCompleteHidden}, pinned={pinnedIncomplete}, " +
                          $"sightings={sightingPersistence}, map={mapCatalog}, " +
                          $"assetRoute={mapStateRoutedWithoutSnapshot}, lastFix={lastFixKept})");
        return passed;
    }

    /// <summary>
    /// Builds a progress state and calls Recalculate, so tests compare derived fields rather than
    /// values set by hand.
    /// </summary>
    private static PetProgressState Progress(int level, int souls)
    {
        var state = new PetProgressState { Level = level, Souls = souls };
        state.Recalculate();
        return state;
    }

    /// <summary>
    /// Builds a synthetic radar frame. The opcode comes first, then the entity varint, optional
    /// padding, and three floats scaled by 100: x, y and a zero. For example, x = 100 is written as
    /// 10000f.
    /// </summary>
    private static byte[] BuildRadarPosition(ushort opcode, int entityId, double x, double y, bool local)
    {
        // The opcode is written high byte first, unlike the little-endian integers in BuildPacket.
        List<byte> bytes = [(byte)(opcode >> 8), (byte)opcode];
        WriteLeb128(bytes, entityId);
        // Monster frames carry two zero bytes after the entity varint.
        if (!local) bytes.AddRange(new byte[2]);
        // BitConverter uses the machine's byte order, which is little-endian on common platforms.
        bytes.AddRange(BitConverter.GetBytes((float)(x * 100d)));
        bytes.AddRange(BitConverter.GetBytes((float)(y * 100d)));
        bytes.AddRange(BitConverter.GetBytes(0f));
        return bytes.ToArray();
    }

    /// <summary>
    /// Builds the collection snapshot. It has a two-byte header, active pet 1002, a varint count of
    /// owned pets, and a varint count of soul entries, followed by insight data.
    /// </summary>
    private static byte[] BuildPacket()
    {
        List<byte> bytes = [0x00, 0x90];
        WriteInt(bytes, 1002);
        WriteLeb128(bytes, 2);
        // Each owned entry writes the id twice, then the level. The corruption check relies on
        // this repeated id.
        WriteOwned(bytes, 1002, 1);
        WriteOwned(bytes, 1111, 3);
        // Three soul entries, including pet 1015, which is not in the owned list.
        WriteLeb128(bytes, 3);
        WriteSoul(bytes, 1002, 9);
        WriteSoul(bytes, 1015, 4);
        WriteSoul(bytes, 1111, 0);
        // The remaining bytes carry what the capture check expects back: resource 1 = 800, group 2
        // at level 7 with 5700 experience, preset 1, and a slot with tier 3, stat 199, value 25
        // and flags 0. The 0xaa byte is the one HasMarker is expected to report.
        bytes.Add(1);
        bytes.Add(1);
        WriteInt(bytes, 800);
        bytes.Add(0);
        bytes.Add(1);
        bytes.Add(2);
        bytes.Add(2);
        WriteInt(bytes, 7);
        WriteInt(bytes, 5700);
        WriteInt(bytes, 0);
        bytes.Add(1);
        bytes.Add(1);
        bytes.Add(1);
        bytes.Add(0);
        bytes.Add(3);
        WriteUInt16(bytes, 199);
        WriteInt(bytes, 25);
        WriteUInt32(bytes, 0);
        bytes.Add(0xaa);
        bytes.AddRange([0x00, 0x01]);
        return bytes.ToArray();
    }

    /// <summary>
    /// Layout per entry: pet id, the same id again, then the level, each as a little-endian int.
    /// </summary>
    private static void WriteOwned(List<byte> bytes, int petId, int level)
    {
        WriteInt(bytes, petId);
        WriteInt(bytes, petId);
        WriteInt(bytes, level);
    }

    private static void WriteSoul(List<byte> bytes, int petId, int souls)
    {
        WriteInt(bytes, petId);
        WriteInt(bytes, souls);
    }

    /// <summary>
    /// Writes four bytes least significant first. For example, 800 becomes 20 03 00 00.
    /// </summary>
    private static void WriteInt(List<byte> bytes, int value)
    {
        Span<byte> temp = stackalloc byte[sizeof(int)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(temp, value);
        bytes.AddRange(temp.ToArray());
    }

    private static void WriteUInt16(List<byte> bytes, ushort value)
    {
        Span<byte> temp = stackalloc byte[sizeof(ushort)];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(temp, value);
        bytes.AddRange(temp.ToArray());
    }

    private static void WriteUInt32(List<byte> bytes, uint value)
    {
        Span<byte> temp = stackalloc byte[sizeof(uint)];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(temp, value);
        bytes.AddRange(temp.ToArray());
    }

    /// <summary>
    /// Writes seven bits per byte, low bits first. For example, 300 gives 0xAC then 0x02.
    /// </summary>
    private static void WriteLeb128(List<byte> bytes, int value)
    {
        do
        {
            var current = (byte)(value & 0x7F);
            value >>= 7;
            // The high bit marks that more bytes follow. It is set only while bits remain after
            // the shift.
            if (value > 0) current |= 0x80;
            bytes.Add(current);
        }
        while (value > 0);
    }
}
