using System;
using System.Collections.Generic;

namespace AionDPS.History;

/// <summary>
/// Snapshot of the state needed to persist a fight (names, classes,
/// factions, player/enemy/ignored classification).
/// </summary>
public sealed record FightContext(
    Func<int, string?> NameOf,
    Func<int, string?> ClassOf,
    Func<int, string?> FactionOf,
    Func<int, bool> IsPlayer,
    Func<int, bool> IsSelf,
    Func<int, bool> IsEnemy,
    Func<string, bool> IsIgnoredTarget,
    Func<int, bool> IsBoss,
    Func<int, string, bool> IsTrainingTarget,
    Func<int, DateTime, DateTime, bool> WasDefeatedDuring,
    Func<int, string?> InstanceOf,
    Func<int, string?> ContentTypeOf,
    string Game,
    string? ServerName,
    Func<int, DateTime, DateTime, IReadOnlyList<(DateTime Timestamp, long Hp)>>? HpSamplesOf = null,
    string PvpKind = "openWorld");
