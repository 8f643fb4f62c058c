/*
 * Bundles one fight's summary, participants, damage events, consumable events and id-to-name map
 * into one record.
 */
using System.Collections.Generic;
using AionDPS.Combat;

namespace AionDPS.History;

/// <summary>
/// Names maps entity ids to names, and a value may be null.
/// </summary>
public sealed record FightDetail(
    FightSummary Summary,
    IReadOnlyList<FightParticipant> Participants,
    IReadOnlyList<DamageEvent> Events,
    IReadOnlyDictionary<int, string?> Names,
    IReadOnlyList<AionDPS.Combat.Sources.ConsumableEvent> Consumables);
