using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AionDPS.Builds;

/// <summary>
/// One skill-set combination's popularity: Combo is the combination label, Count how many players
/// use it, and Pct their share, e.g. 30 of 200 players gives 15.
/// </summary>
public sealed record MetaCombo(string Combo, int Count, double Pct);

/// <summary>
/// UpdatedAt is an integer timestamp; its unit and epoch are not fixed here.
/// </summary>
public sealed record MetaSnapshot(
    string ClassName,
    string Leaderboard,
    int TotalPlayers,
    List<MetaSkill> StigmaSkills,
    List<MetaSkill> ActiveSkills,
    List<MetaSkill> PassiveSkills,
    List<MetaCombo> ArcanaSetCombos,
    long UpdatedAt
);

/// <summary>
/// Root shape of a meta payload, one snapshot per class and leaderboard.
/// </summary>
public sealed record MetaResponse(List<MetaSnapshot> Snapshots);

// ── Item / Gear ────────────────────────────────────────────────────────────────

public sealed record ItemLookup(Dictionary<string, string[]> Items);

/// <summary>Result wrapper carrying data, cache origin and source status.</summary>
public sealed record ProviderResult<T>(T Data, bool FromCache, string SourceStatus);

// ── Build export / share ─────────────────────────────────────────────────────────

/// <summary>Single equipped gear piece for build export.</summary>
public sealed record BuildGear(string Slot, int ItemId, int Enchant);

/// <summary>Stigma / skill entry for build export.</summary>
public sealed record BuildSkill(
    [property: JsonPropertyName("skillId")] int SkillId,
    [property: JsonPropertyName("level")]   int Level,
    [property: JsonPropertyName("passive")] bool Passive
);
