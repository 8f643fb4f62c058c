/*
 * Tests saving and loading a recorded fight session and the stored local character. Frames built
 * with DecodingTests' Frame helper go through the decoder from its Decoder helper to fill the live
 * entity directory. That directory is saved with its events, then restored into a new directory
 * and compared field by field. Each test instance gets its own temporary folder, which Dispose
 * deletes.
 */
using System.Text.Json;
using AionDPS.Aion2;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using static AionDPS.Tests.DecodingTests;

namespace AionDPS.Tests;

public sealed class SessionFileTests : IDisposable
{
    private static readonly DateTime At = new(2026, 5, 1, 20, 0, 0, DateTimeKind.Local);
    private readonly string _folder = Directory.CreateTempSubdirectory("aiondps-session-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SessionIsSavedAndLoadedBackWithItsDirectory()
    {
        // Accepting the frames fills the live directory, whose snapshot is saved with the session.
        var (live, decoder) = Decoder();
        decoder.Accept(Frame("LocalCharacter", 7, "Ana", 10, 45, 1001, 520, 88000L, 0, 0));
        decoder.Accept(Frame("PlayerSpawn", 8, "Bia", 33, 1002, "Guilda"));
        decoder.Accept(Frame("NpcSpawn", 900, 2000));
        decoder.Accept(Frame("SummonSpawn", 300, 7, 5001));
        DamageEvent[] events = [new(At, 7, 900, 5400, false, "Golpe", true, false, 11020000, DamageModifiers.Back, 2)];
        AvoidEvent[] avoids = [new(At, 900, 8)];
        KillEvent[] kills = [new(At, null, 900, false)];
        ConsumableEvent[] consumables = [new(At, 8, 8, 161000010, "Pedra", true)];
        var path = Path.Combine(_folder, "fight.aiondps");

        // Only entity 7 is given a name in this map. Bia's name comes back through the directory
        // snapshot instead.
        SessionFile.Save(path, events, avoids, kills, new Dictionary<int, string> { [7] = "Ana" }, live.Snapshot(), consumables);
        var session = SessionFile.Load(path);
        var restored = new Aion2EntityDirectory();
        restored.RestoreFrom(session.Directory!);

        // Assert.Equal compares the arrays element by element, so every event must come back equal
        // to the one saved.
        Assert.Equal(events, session.Events);
        Assert.Equal(avoids, session.Avoids);
        Assert.Equal(kills, session.Kills);
        Assert.Equal(consumables, session.Consumables);
        Assert.Equal("Ana", session.Names[7]);
        // SavedAt is the local time of the save, not the timestamps of the events.
        Assert.True(DateTime.Now - session.SavedAt < TimeSpan.FromMinutes(1));
        Assert.Equal((7, "Bia", "Guilda", 2000, 7), (restored.LocalPlayerId, restored.NameFor(8), restored.GuildOf(8),
            restored.NpcIdOf(900), restored.SummonOwnerOf(300)));
        // Entities rebuilt from a file are marked Restored.
        Assert.True(restored.LocalCharacter!.Restored);
    }

    [Theory]
    [InlineData("{\"SavedAt\":\"2026-05-01T20:00:00\"}", typeof(InvalidDataException))]
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("{\"Events\":", typeof(JsonException))]
    public void FilesThatAreNoSessionAreRefused(string content, Type error)
    {
        var path = Path.Combine(_folder, "bad.aiondps");
        File.WriteAllText(path, content);

        Assert.Throws(error, () => SessionFile.Load(path));
    }

    [Fact]
    public void CharacterStoreKeepsTheConfirmedCharacterForTheNextStart()
    {
        var (live, decoder) = Decoder();
        // The trailing 1, 2, 100456, 7 come back as the single equipped item Aion2EquippedItem(2,
        // 100456, 7).
        decoder.Accept(Frame("LocalCharacter", 7, "Ana", 10, 45, 1001, 520, 88000L, 0, 1, 2, 100456, 7));
        decoder.Accept(Frame("Skills", 1, 11020000, 12, 10));
        decoder.Accept(Frame("DaevanionBoards", 1, 3, 2, 31, 32));
        var path = Path.Combine(_folder, "character.json");

        Aion2CharacterStore.Save(path, live);
        var saved = Aion2CharacterStore.Load(path)!;
        var next = new Aion2EntityDirectory();
        next.RestoreCharacter(saved);

        Assert.Equal(("Ana", 1001, 10, 45, 520, 88000L), (saved.Name, saved.ServerId, saved.ClassCode, saved.Level, saved.ItemLevel, saved.CombatPower));
        Assert.True(next.LocalCharacter!.Restored);
        // Restoring a saved character does not count as confirming it, so the confirmed name stays
        // null.
        Assert.Null(next.ConfirmedLocalCharacterName);
        Assert.Equal([new Aion2EquippedItem(2, 100456, 7)], next.LocalEquipment);
        Assert.Equal([new Aion2LearnedSkill(11020000, 12, 12)], next.LocalSkills);
        Assert.Equal([31, 32], next.LocalDaevanion[0].NodeIds);
        // A missing file loads as null instead of throwing.
        Assert.Null(Aion2CharacterStore.Load(Path.Combine(_folder, "missing.json")));
    }
}
