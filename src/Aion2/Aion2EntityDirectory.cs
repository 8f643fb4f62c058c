using AionDPS.Aion2.Protocol;
using AionDPS.Combat.Sources;

namespace AionDPS.Aion2;

/// <summary>
/// Who is who in the capture: names and roles of the object ids that events carry. Filled by the
/// combat decoder on the capture thread and read by the UI, so every member takes the same lock.
/// Until the game confirms the local character, <paramref name="localName"/> (the configured
/// character name) stands for the local player.
/// </summary>
public sealed class Aion2EntityDirectory(string? localName = null) : IEntityDirectory
{
    /// <summary>Faction names by class code % 4.</summary>
    private static readonly string?[] FactionNames = [null, "Elyos", "Asmodian"];

    private readonly object _gate = new();
    private readonly Dictionary<int, Aion2KnownPlayer> _players = new();
    private readonly Dictionary<int, int> _npcs = new();
    private readonly Dictionary<int, int> _summonOwners = new();
    private readonly Dictionary<int, Aion2CombatStats> _stats = new();
    private readonly Dictionary<int, Aion2SeenProfile> _profiles = new();
    private readonly List<(int ObjectId, int OwnerId)> _resolvedOwners = new();
    private string? _localName = localName;
    private IReadOnlyList<Aion2EquippedItem> _localEquipment = [];
    private IReadOnlyList<Aion2LearnedSkill> _localSkills = [];
    private IReadOnlyList<Aion2DaevanionBoard> _localDaevanion = [];
    private IReadOnlyCollection<string> _partyNames = [];

    /// <summary>Raised (outside the lock) when the game confirms the local character or its gear, skills or boards change.</summary>
    public event Action<Aion2CharacterInfo>? CharacterChanged;

    public int LocalPlayerId { get; private set; } = -1;

    public Aion2CharacterInfo? LocalCharacter { get; private set; }

    /// <summary>The local character's name once the game has confirmed it in this session.</summary>
    public string? ConfirmedLocalCharacterName { get; private set; }

    public Aion2HitPointTracker HitPoints { get; } = new();

    public Aion2GroupRoom? GroupRoom { get; private set; }

    public IReadOnlyList<Aion2EquippedItem> LocalEquipment { get { lock (_gate) return _localEquipment; } }

    public IReadOnlyList<Aion2LearnedSkill> LocalSkills { get { lock (_gate) return _localSkills; } }

    public IReadOnlyList<Aion2DaevanionBoard> LocalDaevanion { get { lock (_gate) return _localDaevanion; } }

    /// <summary>Names of the other members of the group roster.</summary>
    public IReadOnlyCollection<string> PartyNames { get { lock (_gate) return _partyNames; } }

    public bool IsLocalPlayer(int id) => id == LocalPlayerId;

    public string NameFor(int id)
    {
        lock (_gate)
            return _players.TryGetValue(id, out var player) ? player.Name : id.ToString();
    }

    /// <summary>The confirmed local player, or else the player who carries the configured name.</summary>
    public int? InferLocalPlayer()
    {
        lock (_gate)
        {
            if (LocalPlayerId >= 0) return LocalPlayerId;
            var name = LocalCharacter?.Name ?? _localName;
            return _players.Values.FirstOrDefault(player => player.Name == name)?.Id;
        }
    }

    public string? ClassOf(int id) => PlayerOf(id)?.ClassName;

    public string? FactionOf(int id) => PlayerOf(id)?.Faction;

    public string? GuildOf(int id) => PlayerOf(id)?.Guild;

    public int? ServerIdOf(int id) => PlayerOf(id) is { ServerId: > 0 } player ? player.ServerId : null;

    public bool HasName(int id) => PlayerOf(id) is not null;

    public bool IsKnownPlayer(int id) => id == LocalPlayerId || HasName(id);

    public Aion2CombatStats? CombatStatsOf(int id)
    {
        lock (_gate)
            return _stats.GetValueOrDefault(id);
    }

    /// <summary>The NPC template id the entity spawned with.</summary>
    public int? NpcIdOf(int id)
    {
        lock (_gate)
            return _npcs.TryGetValue(id, out var npc) ? npc : null;
    }

    /// <summary>The NPC template id when the boss catalog knows it.</summary>
    public int? BossNpcIdOf(int id) => NpcIdOf(id) is { } npc && Aion2BossCatalog.Find(npc) is not null ? npc : null;

    public IEnumerable<(int EntityId, int Npc)> KnownBosses()
    {
        lock (_gate)
            return _npcs.Where(entry => Aion2BossCatalog.Find(entry.Value) is not null)
                .Select(entry => (entry.Key, entry.Value)).ToList();
    }

    public int? SummonOwnerOf(int id)
    {
        lock (_gate)
            return _summonOwners.TryGetValue(id, out var owner) ? owner : null;
    }

    /// <summary>Summons whose owner became known since the last call, so earlier hits can move to the owner.</summary>
    public IEnumerable<(int ObjectId, int OwnerId)> DrainResolvedOwners()
    {
        lock (_gate)
        {
            var drained = _resolvedOwners.ToList();
            _resolvedOwners.Clear();
            return drained;
        }
    }

    /// <summary>
    /// An unnamed entity that is neither NPC nor summon while the roster holds a name that no
    /// known entity carries: most likely that party member.
    /// </summary>
    public bool IsLikelyUnresolvedPartyMember(int id)
    {
        lock (_gate)
            return id != LocalPlayerId && !_players.ContainsKey(id) && !_npcs.ContainsKey(id)
                && !_summonOwners.ContainsKey(id)
                && _partyNames.Any(name => _players.Values.All(player => player.Name != name));
    }

    public IEnumerable<int> SeenProfileIds()
    {
        lock (_gate)
            return _profiles.Keys.ToList();
    }

    public Aion2SeenProfile? SeenProfileOf(int id)
    {
        lock (_gate)
            return _profiles.GetValueOrDefault(id);
    }

    public Aion2DirectorySnapshot Snapshot()
    {
        lock (_gate)
            return new Aion2DirectorySnapshot(LocalPlayerId, LocalCharacter, [.. _players.Values],
                new Dictionary<int, int>(_npcs), new Dictionary<int, int>(_summonOwners));
    }

    /// <summary>Adds what a session file kept; entries this capture already knows are left as they are.</summary>
    public void RestoreFrom(Aion2DirectorySnapshot snapshot)
    {
        lock (_gate)
        {
            if (LocalPlayerId < 0) LocalPlayerId = snapshot.LocalPlayerId;
            if (LocalCharacter is null or { Restored: true } && snapshot.LocalCharacter is { } character)
                LocalCharacter = character with { Restored = true };
            foreach (var player in snapshot.Players) _players.TryAdd(player.Id, player);
            foreach (var (id, npc) in snapshot.Npcs) _npcs.TryAdd(id, npc);
            foreach (var (id, owner) in snapshot.SummonOwners) _summonOwners.TryAdd(id, owner);
        }
    }

    /// <summary>Shows the stored character until the game confirms one; its name then stands for the local player.</summary>
    internal void RestoreCharacter(Aion2SavedCharacter saved)
    {
        lock (_gate)
        {
            LocalCharacter = new Aion2CharacterInfo(-1, saved.Name, saved.ClassCode, saved.Level,
                [.. saved.Equipment.Select(item => new Aion2EquippedItem(item.SlotIndex, item.ItemId, item.Enchant))],
                saved.SavedAt, false, saved.ServerId, saved.ItemLevel, saved.CombatPower) { Restored = true };
            _localEquipment = LocalCharacter.Equipment;
            _localSkills = [.. saved.Skills.Select(skill => new Aion2LearnedSkill(skill.SkillId, skill.Level, skill.Level))];
            _localDaevanion = [.. saved.Daevanion.Select(board => new Aion2DaevanionBoard(board.BoardId, board.NodeIds))];
            _localName = saved.Name;
        }
    }

    internal void LearnLocalCharacter(Aion2CharacterInfo character)
    {
        lock (_gate)
        {
            LocalPlayerId = character.CombatId;
            LocalCharacter = character;
            ConfirmedLocalCharacterName = character.Name;
            _localEquipment = character.Equipment;
            _stats[character.CombatId] = new Aion2CombatStats(character.ItemLevel, character.CombatPower);
            LearnPlayerLocked(new Aion2KnownPlayer(character.CombatId, character.Name,
                Aion2SkillNames.ClassFromCode(character.ClassCode), FactionName(character.ClassCode), character.ServerId));
        }
        CharacterChanged?.Invoke(character);
    }

    internal void LearnLocalEquipment(IReadOnlyList<Aion2EquippedItem> items) =>
        ChangeLocal(() => _localEquipment = items);

    internal void LearnLocalSkills(IReadOnlyList<Aion2LearnedSkill> skills) =>
        ChangeLocal(() => _localSkills = skills);

    internal void LearnLocalDaevanion(IReadOnlyList<Aion2DaevanionBoard> boards) =>
        ChangeLocal(() => _localDaevanion = boards);

    internal void LearnPlayer(int id, string name, int classCode, int serverId, string? guild)
    {
        lock (_gate)
            LearnPlayerLocked(new Aion2KnownPlayer(id, name, Aion2SkillNames.ClassFromCode(classCode), FactionName(classCode), serverId, guild));
    }

    internal void LearnNpc(int id, int npcId)
    {
        lock (_gate)
            _npcs[id] = npcId;
    }

    internal void LearnSummon(int id, int ownerId, int npcId)
    {
        lock (_gate)
        {
            _npcs[id] = npcId;
            _summonOwners[id] = ownerId;
            _resolvedOwners.Add((id, ownerId));
        }
    }

    internal void LearnCombatStats(int id, Aion2CombatStats stats)
    {
        lock (_gate)
            _stats[id] = stats;
    }

    internal void LearnProfile(int id, string name, int serverId, Aion2SeenProfile profile)
    {
        lock (_gate)
        {
            _profiles[id] = profile;
            var code = (profile.ClassId ?? 0) * 4 + (profile.Faction ?? 0);
            LearnPlayerLocked(new Aion2KnownPlayer(id, name, Aion2SkillNames.ClassFromCode(code), FactionName(code), serverId));
        }
    }

    /// <summary>The group roster; its members' names other than the local character's make the party.</summary>
    internal void LearnGroupRoom(Aion2GroupRoom room)
    {
        lock (_gate)
        {
            GroupRoom = room;
            var own = LocalCharacter?.Name;
            _partyNames = room.Members.Select(member => member.Name).Where(name => name != own).ToHashSet();
        }
    }

    private static string? FactionName(int classCode) => FactionNames.ElementAtOrDefault(classCode % 4);

    private Aion2KnownPlayer? PlayerOf(int id)
    {
        lock (_gate)
            return _players.GetValueOrDefault(id);
    }

    /// <summary>Merges what one message tells of a player; fields it leaves out keep what was known.</summary>
    private void LearnPlayerLocked(Aion2KnownPlayer learned)
    {
        _players[learned.Id] = _players.TryGetValue(learned.Id, out var known)
            ? known with
            {
                Name = learned.Name,
                ClassName = learned.ClassName ?? known.ClassName,
                Faction = learned.Faction ?? known.Faction,
                ServerId = learned.ServerId > 0 ? learned.ServerId : known.ServerId,
                Guild = learned.Guild ?? known.Guild,
            }
            : learned;
    }

    /// <summary>Applies a change to the local character's data and tells listeners once it is confirmed.</summary>
    private void ChangeLocal(Action change)
    {
        Aion2CharacterInfo? character;
        lock (_gate)
        {
            change();
            character = ConfirmedLocalCharacterName is null ? null : LocalCharacter;
        }
        if (character is not null) CharacterChanged?.Invoke(character);
    }
}
