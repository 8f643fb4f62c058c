/*
 * Builds raw game messages by hand and feeds them to the combat decoder and entity directory. Each
 * test checks what a message type turns into: damage and heal events, avoids, kills, consumables,
 * summon ownership, the local character with gear, skills and boards, group rosters, inspected
 * profiles and HP samples. Frame writes a two-byte opcode looked up by message name, then each
 * field as a varint or as a length-prefixed UTF-8 text, so the argument lists below are the wire
 * fields in order. Decoder pairs a fresh directory with a decoder that writes into it.
 */
using System.Text;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;

namespace AionDPS.Tests;

public class DecodingTests
{
    /// <summary>
    /// Frame and Decoder both use this one loaded protocol; Frame needs it to turn a message name
    /// into its opcode.
    /// </summary>
    internal static readonly Aion2Protocol Protocol = Aion2Protocol.Load();
    /// <summary>
    /// Decoded events are expected to carry exactly this timestamp, so the equality checks below
    /// compare against At.
    /// </summary>
    private static readonly DateTime At = new(2026, 5, 1, 20, 0, 0, DateTimeKind.Local);

    /// <summary>A message as the game sends it: opcode bytes, then varints (int, long) and texts.</summary>
    internal static Aion2ObservedFrame Frame(string message, params object[] fields) => Frame(message, At, fields);

    internal static Aion2ObservedFrame Frame(string message, DateTime at, params object[] fields)
    {
        var opcode = Protocol.OpcodeOf(message);
        // The opcode is written high byte first, and only its low 16 bits go out.
        var bytes = new List<byte> { (byte)(opcode >> 8), (byte)opcode };
        foreach (var field in fields)
        {
            // Texts are prefixed with their UTF-8 byte length, not their char count, so a
            // non-ASCII letter such as "é" takes two bytes and the prefix counts both.
            if (field is string text)
            {
                var utf8 = Encoding.UTF8.GetBytes(text);
                Varint(bytes, utf8.Length);
                bytes.AddRange(utf8);
            }
            else Varint(bytes, Convert.ToInt64(field));
        }
        return new Aion2ObservedFrame(at, opcode, OpcodeFamily.Unknown, [.. bytes], false);
    }

    private static void Varint(List<byte> bytes, long value)
    {
        // Writes seven bits per byte, low group first, with the high bit set on every byte but the
        // last: 300 becomes 0xAC then 0x02. A negative value skips the loop and writes a single
        // byte, so the fields here are kept non-negative.
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
    }

    internal static (Aion2EntityDirectory Directory, Aion2CombatDecoder Decoder) Decoder(string? localName = null)
    {
        // A non-null name lets the directory infer the local player from a spawn with that name
        // until a LocalCharacter frame confirms one.
        var directory = new Aion2EntityDirectory(localName);
        return (directory, new Aion2CombatDecoder(directory, Protocol));
    }

    [Fact]
    public void DamageAndHealsCarrySkillCriticalTickModifiersAndMultiHits()
    {
        var (_, decoder) = Decoder();
        // Fields are source 7, target 900, skill id, amount, a flag, the modifier bits and the
        // multi-hit count 2.
        decoder.Accept(Frame("Damage", 7, 900, 11020000, 5400L, 1, (int)(DamageModifiers.Back | DamageModifiers.Double), 2));
        decoder.Accept(Frame("Heal", 8, 7, 0, 1200L, 2, 0, 0));

        var batch = decoder.Drain();

        // The flag 1 on the damage ends up in the critical position and the flag 2 on the heal in
        // the tick position; skill 0 gives a null name.
        Assert.Equal(new DamageEvent(At, 7, 900, 5400, false, "Sample Guard Stance", true, false, 11020000,
            DamageModifiers.Back | DamageModifiers.Double, 2), batch.Damage[0]);
        Assert.Equal(new DamageEvent(At, 8, 7, 1200, true, null, false, true), batch.Damage[1]);
        // Drain empties the decoder, so a second call returns no damage.
        Assert.Empty(decoder.Drain().Damage);
    }

    [Fact]
    public void AvoidsKillsAndConsumablesAreDecoded()
    {
        var (_, decoder) = Decoder();
        decoder.Accept(Frame("PlayerSpawn", 8, "Bia", 29, 1001, ""));
        decoder.Accept(Frame("Avoid", 900, 8));
        // The kill message lists the victim first and the killer second: (900, 8) becomes killer
        // 8, victim 900.
        decoder.Accept(Frame("WorldRaidBossFieldKill", 900, 8));
        // Killer 0 decodes to null, and victim 8 is flagged as a player, unlike 900, which was
        // never spawned as one.
        decoder.Accept(Frame("WorldRaidBossFieldKill", 8, 0));
        decoder.Accept(Frame("Consumable", 8, 8, 161000010, 1));

        var batch = decoder.Drain();

        Assert.Equal([new(At, 900, 8)], batch.Avoids);
        Assert.Equal([new(At, 8, 900, false), new(At, null, 8, true)], batch.Kills);
        Assert.True(Assert.Single(batch.Consumables).IsResurrectionSpiritstone);
    }

    [Fact]
    public void SummonHitsCountForTheirOwnerAndLateOwnersAreHandedOn()
    {
        var (directory, decoder) = Decoder();
        // This hit arrives before the summon's owner is known, so its source stays 300.
        decoder.Accept(Frame("Damage", 300, 900, 0, 100L, 0, 0, 0));
        decoder.Accept(Frame("SummonSpawn", 300, 7, 5001));
        // Once SummonSpawn names owner 7, hits from 300 are credited to 7; the heal on 300 keeps
        // 300 as its target, so only sources are rewritten.
        decoder.Accept(Frame("Damage", 300, 900, 0, 200L, 0, 0, 0));
        decoder.Accept(Frame("Heal", 8, 300, 0, 50L, 0, 0, 0));

        var damage = decoder.Drain().Damage;

        Assert.Equal([300, 7, 8], damage.Select(hit => hit.SourceObjectId));
        Assert.Equal(300, damage[2].TargetObjectId);
        // Each resolved owner is handed on once, and the second drain is empty.
        Assert.Equal([(300, 7)], directory.DrainResolvedOwners());
        Assert.Empty(directory.DrainResolvedOwners());
        Assert.Equal(5001, directory.NpcIdOf(300));
    }

    [Fact]
    public void LocalCharacterIsConfirmedWithItsGearSkillsAndBoards()
    {
        var (directory, decoder) = Decoder("Ana");
        var changes = new List<Aion2CharacterInfo>();
        directory.CharacterChanged += changes.Add;

        // Positional fields are id 7, name, class code 10, level 45, server 1001, item level 520,
        // combat power 88000 and map 22; the trailing four values are not asserted here.
        decoder.Accept(Frame("LocalCharacter", 7, "Ana", 10, 45, 1001, 520, 88000L, 22, 1, 1, 100123, 5));
        decoder.Accept(Frame("Skills", 1, 11020000, 12, 10));
        decoder.Accept(Frame("DaevanionBoards", 1, 3, 2, 31, 32));
        decoder.Accept(Frame("Equipment", 1, 2, 100456, 7));

        Assert.Equal(7, directory.LocalPlayerId);
        Assert.Equal("Ana", directory.ConfirmedLocalCharacterName);
        Assert.Equal((7, 10, 45, 1001, 520, 88000L, 22u), (directory.LocalCharacter!.CombatId, directory.LocalCharacter.ClassCode,
            directory.LocalCharacter.Level, directory.LocalCharacter.ServerId, directory.LocalCharacter.ItemLevel,
            directory.LocalCharacter.CombatPower, directory.LocalCharacter.MapId));
        Assert.Equal(("Ana", "Templar", "Asmodian", 1001), (directory.NameFor(7), directory.ClassOf(7), directory.FactionOf(7), directory.ServerIdOf(7)));
        Assert.Equal(new Aion2CombatStats(520, 88000), directory.CombatStatsOf(7));
        Assert.Equal([new Aion2LearnedSkill(11020000, 12, 10)], directory.LocalSkills);
        Assert.Equal([3], directory.LocalDaevanion.Select(board => board.BoardId));
        Assert.Equal([31, 32], directory.LocalDaevanion[0].NodeIds);
        Assert.Equal([new Aion2EquippedItem(2, 100456, 7)], directory.LocalEquipment);
        // One change event per accepted frame: four frames, four events.
        Assert.Equal(4, changes.Count);
    }

    [Fact]
    public void ConfiguredNameStandsForTheLocalPlayerUntilConfirmed()
    {
        var (directory, decoder) = Decoder("Ana");
        decoder.Accept(Frame("PlayerSpawn", 5, "Ana", 5, 1001, "Guilda"));
        decoder.Accept(Frame("PlayerSpawn", 6, "Bia", 29, 1001, ""));

        // A name match alone leaves LocalPlayerId at -1; InferLocalPlayer falls back to the spawn
        // named "Ana".
        Assert.Equal(-1, directory.LocalPlayerId);
        Assert.Equal(5, directory.InferLocalPlayer());
        Assert.Null(directory.ConfirmedLocalCharacterName);
        // An empty guild text decodes as null.
        Assert.Equal("Guilda", directory.GuildOf(5));
        Assert.Null(directory.GuildOf(6));
        Assert.True(directory.IsKnownPlayer(6));
        Assert.False(directory.HasName(900));

        decoder.Accept(Frame("LocalCharacter", 9, "Ana", 5, 45, 1001, 0, 0L, 0, 0));
        // Once a LocalCharacter frame confirms id 9, it wins over the earlier name match on 5.
        Assert.Equal(9, directory.InferLocalPlayer());
    }

    [Fact]
    public void GroupRosterBecomesTheRoomAndTheParty()
    {
        var (directory, decoder) = Decoder();
        decoder.Accept(Frame("LocalCharacter", 7, "Ana", 10, 45, 1001, 0, 0L, 0, 0));
        // Room 41 "Sala", dungeon 600100, max 4, state 2, then 2 members, each starting with its
        // slot and combat id.
        decoder.Accept(Frame("ConfirmBattleInfo", 41, "Sala", 600100, 4, 2, 2,
            0, 7, 1001, "Ana", 10, 45, 520, 88000L, 3,
            1, 8, 1002, "Bia", 33, 44, 510, 80000L, 4, 12L));

        var room = directory.GroupRoom!;
        Assert.Equal((41, "Sala", 600100, 4, 2), (room.Id, room.Title, room.DungeonId, room.MaxMembers, room.State));
        Assert.Equal(new Aion2GroupMember(0, 7, 1001, "Ana", "Templar", 45, 520, 88000, true, true), room.Members[0]);
        Assert.Equal(new Aion2GroupMember(1, 8, 1002, "Bia", "Chanter", 44, 510, 80000, false, false, 12), room.Members[1]);
        // PartyNames lists only Bia, leaving out the local character's own entry.
        Assert.Equal(["Bia"], directory.PartyNames);
        decoder.Accept(Frame("NpcSpawn", 501, 2000));
        // Unknown id 500 may be the unseen party member, while 501 is already known as an NPC and
        // is not.
        Assert.True(directory.IsLikelyUnresolvedPartyMember(500));
        Assert.False(directory.IsLikelyUnresolvedPartyMember(501));

        decoder.Accept(Frame("PlayerSpawn", 500, "Bia", 33, 1002, ""));
        // After Bia spawns as 500, another unknown id no longer counts as a likely party member.
        Assert.False(directory.IsLikelyUnresolvedPartyMember(502));
    }

    [Fact]
    public void InspectedProfilesAndCombatStatsAreKept()
    {
        var (directory, decoder) = Decoder();
        decoder.Accept(Frame("InspectedProfile", 8, "Bia", 1002, 30, 3100, 0, 1, 1, 100789, 9));
        // Combat stats for id 9 are kept apart from the inspected profile of 8.
        decoder.Accept(Frame("CombatStats", 9, 505, 79000L));

        var profile = directory.SeenProfileOf(8)!;
        Assert.Equal((7, 2, 3100), (profile.ClassId, profile.Faction, profile.GearScore!.Value));
        Assert.Null(profile.BasicItemLevel);
        Assert.Equal([new Aion2EquippedItem(1, 100789, 9)], profile.Gear);
        // SeenProfileIds lists only inspected ids; 9, which has only combat stats, is not among
        // them.
        Assert.Equal([8], directory.SeenProfileIds());
        Assert.Equal(("Bia", "Cleric", "Asmodian"), (directory.NameFor(8), directory.ClassOf(8), directory.FactionOf(8)));
        Assert.Equal(new Aion2CombatStats(505, 79000), directory.CombatStatsOf(9));
    }

    [Fact]
    public void TruncatedMessagesAreDroppedWhole()
    {
        var (directory, decoder) = Decoder();
        Aion2ObservedFrame[] frames =
        [
            Frame("Damage", 7, 900, 0, 5400L, 0, 0, 0),
            Frame("PlayerSpawn", 8, "Bia", 29, 1001, ""),
            Frame("LocalCharacter", 7, "Ana", 6, 45, 1001, 520, 88000L, 22, 1, 1, 100123, 5),
            Frame("ConfirmBattleInfo", 41, "Sala", 600100, 4, 2, 1, 1, 8, 1002, "Bia", 29, 44, 510, 80000L, 4, 12L),
            Frame("HitPoints", 900, 300000L),
        ];
        // Each frame loses its last byte, and none may leave partial state: no damage, name,
        // character, room or HP sample is recorded.
        foreach (var frame in frames)
            decoder.Accept(frame with { Data = frame.Data[..^1] });

        Assert.Empty(decoder.Drain().Damage);
        Assert.False(directory.HasName(8));
        Assert.Null(directory.LocalCharacter);
        Assert.Null(directory.GroupRoom);
        Assert.Null(directory.HitPoints.Latest(900));
    }

    [Fact]
    public void HitPointsKeepSamplesHighestAndResets()
    {
        var (directory, decoder) = Decoder();
        // HP goes 1000, then 400, back up to 1000, then 0.
        foreach (var (second, hp) in new[] { (0, 1000L), (5, 400L), (10, 1000L), (15, 0L) })
            decoder.Accept(Frame("HitPoints", At.AddSeconds(second), 900, hp));
        var hitPoints = directory.HitPoints;

        Assert.Equal(new HpSample(At.AddSeconds(15), 0), hitPoints.Latest(900));
        Assert.Equal(1000, hitPoints.HighestSeen(900));
        // The climb from 400 to 1000 at 10 s counts as a reset; the drop to 0 does not.
        Assert.Equal([At.AddSeconds(10)], hitPoints.ResetsOf(900));
        // Both bounds are inclusive, so the samples at 5 s and 10 s are returned.
        Assert.Equal([400L, 1000L], hitPoints.SamplesAround(900, At.AddSeconds(5), At.AddSeconds(10)).Select(sample => sample.Hp));

        // Clear drops samples, highest values and resets together.
        hitPoints.Clear();
        Assert.Null(hitPoints.Latest(900));
        Assert.Null(hitPoints.HighestSeen(900));
        Assert.Empty(hitPoints.ResetsOf(900));
    }
}
