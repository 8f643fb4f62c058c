using System.Collections.Generic;

namespace AionDPS.Builds;

/// <summary>
/// BoardCount is 0 or 1 as produced by Parse.
/// </summary>
public sealed record ParsedBuild(
    IReadOnlyList<BuildGear> Gear,
    IReadOnlyList<BuildSkill> Skills,
    int BoardCount);

/// <summary>Equipamento importado pelo site oficial pt_BR da Plaync para comparação.</summary>
public sealed record CharacterLoadout(
    string Name,
    string ClassName,
    int Level,
    string ServerName,
    IReadOnlySet<int> GearIds,
    IReadOnlySet<int> SkillIds,
    string Source);
