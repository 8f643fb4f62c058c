using System;
using System.Linq;
using AionDPS.Aion2.Protocol;

namespace AionDPS.History;

/// <summary>
/// Lightweight per-fight summary for listing.
/// </summary>
public sealed record FightSummary(
    long Id,
    string Game,
    string ServerName,
    DateTime StartedAt,
    DateTime EndedAt,
    string TargetName,
    string Kind,
    long TotalDamage,
    int ParticipantCount,
    string SelfName,
    string? InstanceName = null,
    // Raw content type ("open_world"/"expedition"/"raid"/...). Null for rows recorded
    // before the column existed; EffectiveContentType falls back to the static catalog then.
    string? ContentType = null,
    string? Outcome = null,
    // PvP flavor ("solitude"/"cooperation"/"battlefield"/"abyss"/"duel"). Null for rows
    // recorded before the column existed; TypeDisplay shows open-world PvP then.
    string? PvpKind = null,
    // Deaths on our side during this fight. 0 for older rows.
    int TotalDeaths = 0,
    // Resurrection spiritstones used in this fight. 0 for older rows.
    int TotalSpiritstones = 0)
{
    /// <summary>Classes of the fight's participants, filled in when the fight is read back from the history.</summary>
    public IReadOnlyList<string> PlayerClasses { get; init; } = [];

    public TimeSpan Duration => EndedAt - StartedAt;

    /// <summary>
    /// Minutes are not wrapped at 60, so a 75.5-second fight shows "1:15" and a 3725-second one
    /// shows "62:05"; an EndedAt before StartedAt gives negative parts.
    /// </summary>
    public string DurationDisplay => $"{(int)Duration.TotalMinutes}:{Duration.Seconds:D2}";

    /// <summary>
    /// Kind is compared case-insensitively, so "PvP" or "Training" stored in any casing still
    /// match.
    /// </summary>
    public bool IsTraining => string.Equals(Kind, "training", StringComparison.OrdinalIgnoreCase);

    public bool IsPvp => string.Equals(Kind, "pvp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Catalog entry for this fight's target, or null when the name isn't a known boss.
    /// </summary>
    private Aion2BossCatalog.BossInfo? CatalogInfo => Aion2BossCatalog.FindByBossName(TargetName);

    /// <summary>
    /// The catalog's display name for the target when it is a known boss,
    /// otherwise the stored target name unchanged.
    /// </summary>
    public string DisplayTargetName =>
        CatalogInfo?.DisplayName ?? TargetName;

    /// <summary>
    /// True when the target name is resolved and the fight is a PvP row, a training
    /// session, a known catalog boss, or happened inside a named instance. A raw
    /// "0x..." hex-id name counts as unknown regardless of the other signals.
    /// </summary>
    public bool IsRecognizedEncounter =>
        !IsUnresolvedTargetName(TargetName)
        && (IsPvp || IsTraining || CatalogInfo is not null || !string.IsNullOrWhiteSpace(InstanceName));

    /// <summary>
    /// Null, empty or whitespace names count as unresolved, as does "0x" followed only by hex
    /// digits, e.g. "0x1A2F"; "0xBoss" stays resolved because 'o' and 's' are not hex digits.
    /// </summary>
    public static bool IsUnresolvedTargetName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        // A bare "0x" prefix with nothing after it counts as a real name, not an unresolved id;
        // without the length check, All() over the empty tail would return true.
        if (!name.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || name.Length == 2) return false;
        return name[2..].All(Uri.IsHexDigit);
    }

    /// <summary>
    /// PvP is checked before training and content type, so a PvP row never shows a boss or instance
    /// label; an unknown or null PvpKind falls through to open-world PvP.
    /// </summary>
    public string TypeDisplay => IsPvp
        ? PvpKind switch
        {
            "solitude" => "PvP · Arena da Solidão",
            "cooperation" => "PvP · Arena da Cooperação",
            "battlefield" => "PvP · Campo de batalha",
            "abyss" => "PvP · Abismo",
            "duel" => "PvP · Duelo",
            _ => "PvP · Mundo aberto",
        }
        : IsTraining ? "Treino"
        : EffectiveContentType switch
        {
            "expedition" => "Expedição",
            "raid" => "Raid",
            "transcendence" => "Transcendência",
            "sanctuary" => "Santuário",
            "ascension" => "Provação",
            "instance" => "Instância",
            _ => "Chefe",
        };

    /// <summary>
    /// The format is culture-neutral apart from the calendar, so keys sort and group by day in
    /// string order for a Gregorian calendar.
    /// </summary>
    public string DateKey => StartedAt.ToString("yyyy-MM-dd");

    /// <summary>
    /// Instance region this fight happened in: the stored name when there is one,
    /// otherwise the static catalog entry looked up by boss name (empty when neither has one).
    /// </summary>
    public string EffectiveInstanceName =>
        !string.IsNullOrWhiteSpace(InstanceName) ? InstanceName : CatalogInfo?.Instance ?? "";

    /// <summary>
    /// Raw content type for the fight, falling back to the static catalog entry's
    /// content type for older rows; "open_world" when neither source has anything.
    /// </summary>
    public string EffectiveContentType =>
        !string.IsNullOrWhiteSpace(ContentType)
            ? ContentType
            : CatalogInfo?.ContentType ?? "open_world";

    /// <summary>"Mundo aberto" when there is no instance name, otherwise the instance name.</summary>
    public string DungeonDisplay => string.IsNullOrEmpty(EffectiveInstanceName)
        ? "Mundo aberto"
        : EffectiveInstanceName;

    /// <summary>The content type label plus the instance name when there is one,
    /// e.g. "Expedição · ..."; just the label otherwise.</summary>
    public string EncounterDisplay => string.IsNullOrEmpty(EffectiveInstanceName)
        ? TypeDisplay
        : $"{TypeDisplay} · {EffectiveInstanceName}";
}

/// <summary>
/// One participant row of a stored fight.
/// </summary>
public sealed record FightParticipant(
    string Name,
    string ClassName,
    string Faction,
    bool IsSelf,
    bool IsEnemy,
    long Damage,
    double? Dps,
    long Healing,
    long DamageTaken,
    int Deaths = 0,
    int Spiritstones = 0,
    int Kills = 0,
    long BiggestPvpHit = 0)
{
    /// <summary>
    /// A missing Dps shows "n/a" instead of 0, keeping "no rate recorded" apart from a real zero; a
    /// present value is rounded to a whole number.
    /// </summary>
    public string DpsDisplay => Dps is { } d ? d.ToString("F0") : "n/a";
}
