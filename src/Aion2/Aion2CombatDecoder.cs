/*
 * Decodes each frame whose opcode maps to a known message name, then either updates the entity
 * directory directly or queues a damage, avoid, kill or consumable event. Each case reads all its
 * fields through one FrameReader and checks Ok once at the end, because a failed reader keeps
 * returning zeros instead of throwing. The four event lists are shared between Add and Drain under
 * one lock. Drain swaps them out for new lists, and the returned batch keeps the old ones.
 */
using System.Text;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.Aion2;

/// <summary>
/// Turns the game's combat and entity messages into batch events and directory entries. Every
/// message is the two opcode bytes followed by its fields: integers as little-endian base-128
/// varints, text as a varint byte count and UTF-8, lists as a varint count and their items. A
/// message that ends before its last field is dropped whole.
/// </summary>
internal sealed class Aion2CombatDecoder(Aion2EntityDirectory directory, Aion2Protocol protocol)
{
    /// <summary>The messages this decoder reads, by their names in the protocol table.</summary>
    private static readonly string[] MessageNames =
    [
        "LocalCharacter", "PlayerSpawn", "NpcSpawn", "SummonSpawn", "Damage", "Heal", "Avoid", "HitPoints",
        "Consumable", "WorldRaidBossFieldKill", "ConfirmBattleInfo", "Equipment", "Skills", "DaevanionBoards",
        "InspectedProfile", "CombatStats",
    ];

    /// <summary>
    /// ToDictionary throws if any name is missing from the protocol table, or if two names share an
    /// opcode, so construction fails rather than decoding with gaps.
    /// </summary>
    private readonly Dictionary<int, string> _messages = MessageNames.ToDictionary(protocol.OpcodeOf);

    private readonly object _gate = new();
    /// <summary>
    /// These fields are reassigned in Drain, so a list already handed out in a batch is never
    /// written to again.
    /// </summary>
    private List<DamageEvent> _damage = new();
    private List<AvoidEvent> _avoids = new();
    private List<KillEvent> _kills = new();
    private List<ConsumableEvent> _consumables = new();

    /// <summary>Decodes one frame; messages it does not read are left alone.</summary>
    public void Accept(Aion2ObservedFrame frame)
    {
        // The first two bytes of Data are the opcode, so shorter data has no fields to read.
        if (!_messages.TryGetValue(frame.Opcode, out var message) || frame.Data.Length < 2) return;
        var at = frame.Timestamp.ToLocalTime();
        // AsSpan(2) skips the opcode bytes.
        var reader = new FrameReader(frame.Data.AsSpan(2));
        switch (message)
        {
            case "LocalCharacter":
                // C# evaluates arguments left to right, so the order of these reads is the wire
                // order. The equipment list follows the other fields and is filled in afterwards
                // with a `with` expression. A map id of 0 or less becomes null.
                var character = new Aion2CharacterInfo(reader.Int(), reader.Text(), reader.Int(), reader.Int(),
                    [], at, false, reader.Int(), reader.Int(), reader.Long(), reader.Int() is var map and > 0 ? (uint)map : null);
                var equipped = ReadItems(ref reader);
                if (reader.Ok) directory.LearnLocalCharacter(character with { Equipment = equipped });
                break;
            case "PlayerSpawn":
                var (playerId, name, classCode, serverId, guild) = (reader.Int(), reader.Text(), reader.Int(), reader.Int(), reader.Text());
                // An empty guild text means no guild.
                if (reader.Ok) directory.LearnPlayer(playerId, name, classCode, serverId, guild.Length > 0 ? guild : null);
                break;
            case "NpcSpawn":
                var (npcEntity, npcId) = (reader.Int(), reader.Int());
                if (reader.Ok) directory.LearnNpc(npcEntity, npcId);
                break;
            case "SummonSpawn":
                var (summonId, ownerId, summonNpc) = (reader.Int(), reader.Int(), reader.Int());
                if (reader.Ok) directory.LearnSummon(summonId, ownerId, summonNpc);
                break;
            case "Damage" or "Heal":
                // Damage and Heal share one layout; only the message name sets the heal flag. Bits
                // 0 and 1 of flags become the two boolean arguments.
                var (source, target, skill, amount, flags, modifiers, multiHit) =
                    (reader.Int(), reader.Int(), reader.Int(), reader.Long(), reader.Int(), reader.Int(), reader.Int());
                // A summon's hits and heals count for its owner.
                if (reader.Ok) Add(_damage, new DamageEvent(at, directory.SummonOwnerOf(source) ?? source, target, amount,
                    message == "Heal", SkillName(skill), (flags & 1) != 0, (flags & 2) != 0, skill,
                    (DamageModifiers)modifiers, multiHit));
                break;
            case "Avoid":
                var avoid = new AvoidEvent(at, reader.Int(), reader.Int());
                // The source is the second field read, and it is mapped to a summon's owner in the
                // same way as damage.
                if (reader.Ok) Add(_avoids, avoid with { SourceObjectId = directory.SummonOwnerOf(avoid.SourceObjectId) ?? avoid.SourceObjectId });
                break;
            case "HitPoints":
                var (hpEntity, hp) = (reader.Int(), reader.Long());
                if (reader.Ok) directory.HitPoints.Record(hpEntity, at, hp);
                break;
            case "Consumable":
                var (actor, consumer, consumableSkill, consumableFlags) = (reader.Int(), reader.Int(), reader.Int(), reader.Int());
                if (reader.Ok) Add(_consumables, new ConsumableEvent(at, actor, consumer, consumableSkill,
                    SkillName(consumableSkill) ?? "", (consumableFlags & 1) != 0));
                break;
            case "WorldRaidBossFieldKill":
                var (victim, killer) = (reader.Int(), reader.Int());
                // A killer of 0 or less becomes null. Whether the victim is a known player is
                // judged when the message is decoded, so a victim whose PlayerSpawn has not
                // arrived yet counts as not a player.
                if (reader.Ok) Add(_kills, new KillEvent(at, killer > 0 ? killer : null, victim, directory.IsKnownPlayer(victim)));
                break;
            case "ConfirmBattleInfo":
                var room = ReadGroupRoom(ref reader, at);
                if (reader.Ok) directory.LearnGroupRoom(room);
                break;
            case "Equipment":
                var items = ReadItems(ref reader);
                if (reader.Ok) directory.LearnLocalEquipment(items);
                break;
            case "Skills":
                var skills = ReadList(ref reader, (ref FrameReader r) => new Aion2LearnedSkill(r.Int(), r.Int(), r.Int()));
                if (reader.Ok) directory.LearnLocalSkills(skills);
                break;
            case "DaevanionBoards":
                var boards = ReadList(ref reader, (ref FrameReader r) =>
                    new Aion2DaevanionBoard(r.Int(), ReadList(ref r, (ref FrameReader n) => n.Int())));
                if (reader.Ok) directory.LearnLocalDaevanion(boards);
                break;
            case "InspectedProfile":
                var (profileId, profileName, profileServer, profileClass, gearScore, basicItemLevel) =
                    (reader.Int(), reader.Text(), reader.Int(), reader.Int(), reader.Int(), reader.Int());
                var gear = ReadList(ref reader, (ref FrameReader r) => new Aion2SeenEquipment(r.Int(), r.Int(), r.Int()));
                // The class code splits into two parts, for example code 13 gives ClassId 3 and
                // Faction 1. Any figure of 0 is treated as absent and stored as null.
                if (reader.Ok) directory.LearnProfile(profileId, profileName, profileServer, new Aion2SeenProfile(
                    profileClass > 0 ? profileClass / 4 : null, profileClass > 0 ? profileClass % 4 : null,
                    gearScore > 0 ? new Aion2ProfileStat(gearScore) : null,
                    basicItemLevel > 0 ? new Aion2ProfileStat(basicItemLevel) : null, gear));
                break;
            case "CombatStats":
                var (statsId, itemLevel, combatPower) = (reader.Int(), reader.Int(), reader.Long());
                if (reader.Ok) directory.LearnCombatStats(statsId, new Aion2CombatStats(itemLevel, combatPower));
                break;
        }
    }

    /// <summary>Hands over and clears what was decoded since the last call.</summary>
    public CombatBatch Drain()
    {
        // The lock makes each queued event land in exactly one batch, because Add cannot insert
        // while the lists are being swapped.
        lock (_gate)
        {
            var batch = new CombatBatch(_damage, _avoids, _kills, _consumables);
            (_damage, _avoids, _kills, _consumables) = (new(), new(), new(), new());
            return batch;
        }
    }

    private void Add<T>(List<T> events, T decoded)
    {
        // Shares _gate with Drain, so an add never goes into a list after that list has been
        // handed out.
        lock (_gate)
            events.Add(decoded);
    }

    /// <summary>Null for auto-attacks (skill 0).</summary>
    private static string? SkillName(int skillId) =>
        skillId == 0 ? null : Aion2SkillNames.NameOf(skillId, Aion2SkillNames.Load());

    private static Aion2GroupRoom ReadGroupRoom(ref FrameReader reader, DateTime at)
    {
        var (id, title, dungeonId, maxMembers, state) = (reader.Int(), reader.Text(), reader.Int(), reader.Int(), reader.Int());
        var members = ReadList(ref reader, (ref FrameReader r) =>
        {
            var (slot, entityId, serverId, name, classCode, level, itemLevel, combatPower, flags) =
                (r.Int(), r.Int(), r.Int(), r.Text(), r.Int(), r.Int(), r.Int(), r.Long(), r.Int());
            // Bit 2 says the resurrection stone count follows.
            long? stones = (flags & 4) != 0 ? r.Long() : null;
            return new Aion2GroupMember(slot, entityId, serverId, name, Aion2SkillNames.ClassFromCode(classCode) ?? "",
                level, itemLevel, combatPower, (flags & 1) != 0, (flags & 2) != 0, stones);
        });
        // An unknown dungeon id leaves the instance name and type as empty strings.
        var instance = Aion2BossCatalog.FindInstanceByDungeonId(dungeonId);
        // `at` was converted to local time in Accept, so it is converted back to UTC here.
        return new Aion2GroupRoom(id, title, dungeonId, instance?.Instance ?? "", instance?.TypeDisplay ?? "",
            maxMembers, state, at.ToUniversalTime(), members);
    }

    private static IReadOnlyList<Aion2EquippedItem> ReadItems(ref FrameReader reader) =>
        ReadList(ref reader, (ref FrameReader r) => new Aion2EquippedItem(r.Int(), r.Int(), r.Int()));

    /// <summary>
    /// FrameReader is a ref struct, so item readers take it by ref. Their reads then advance the
    /// caller's offset instead of a copy's.
    /// </summary>
    private delegate T ItemReader<T>(ref FrameReader reader);

    private static IReadOnlyList<T> ReadList<T>(ref FrameReader reader, ItemReader<T> read)
    {
        // A count of 0 or less yields an empty list.
        var count = reader.Int();
        var list = new List<T>();
        // The loop stops as soon as the reader fails, so a large count in a truncated message ends
        // at the data's end. The list may then be partial, but Ok is false, so every caller drops
        // the whole message.
        for (var i = 0; i < count && reader.Ok; i++)
            list.Add(read(ref reader));
        return list;
    }

    /// <summary>Reads fields in order; once one runs past the end, Ok stays false and every read gives 0.</summary>
    private ref struct FrameReader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _offset;

        public bool Ok { get; private set; } = true;

        /// <summary>
        /// A value above int.MaxValue fails the reader instead of wrapping.
        /// </summary>
        public int Int() => Long() is var value and <= int.MaxValue ? (int)value : Fail();

        /// <summary>Seven bits per byte, low bits first, at most 9 bytes: 0xAC 0x02 gives 300.</summary>
        public long Long()
        {
            long value = 0;
            // Shifts run 0, 7, …, 56, giving at most 9 bytes. Running out of data, or a 9th byte
            // that still has its continuation bit set, falls through to Fail.
            for (var shift = 0; Ok && shift < 63 && _offset < _data.Length; shift += 7)
            {
                var b = _data[_offset++];
                value |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            return Fail();
        }

        public string Text()
        {
            var length = Int();
            // Comparing the length with the remaining byte count avoids computing _offset +
            // length, which could overflow.
            if (!Ok || length > _data.Length - _offset)
            {
                Fail();
                return "";
            }
            var text = Encoding.UTF8.GetString(_data.Slice(_offset, length));
            _offset += length;
            return text;
        }

        /// <summary>
        /// Returns 0 so callers can use the result directly as the field's value.
        /// </summary>
        private int Fail()
        {
            Ok = false;
            return 0;
        }
    }
}
