using AionDPS.Aion2;

namespace AionDPS.Upload;

/// <summary>One skill of a participant in an uploaded fight.</summary>
public sealed record SkillUsageUpload(string Skill, int Hits, int CritHits, long Total, long Min, long Max);

/// <summary>A buff cast on a participant around an uploaded fight, and how often.</summary>
public sealed record BuffUsageUpload(string Name, int Casts);

/// <summary>One player of an uploaded fight.</summary>
public sealed record ParticipantUpload(
    string Name,
    string ClassName,
    string Faction,
    bool IsSelf,
    long TotalDamage,
    double Dps,
    double IDps,
    long Healing,
    double Hps,
    List<SkillUsageUpload> Skills,
    List<SkillUsageUpload> HealSkills,
    long DamageTaken,
    List<BuffUsageUpload>? Buffs = null,
    string? Guild = null,
    ProfileUpload? Profile = null);

/// <summary>One boss fight as it is uploaded to the service.</summary>
public sealed record EncounterUploadRequest(
    string AppVersion,
    string TargetName,
    DateTime StartedAt,
    DateTime EndedAt,
    List<ParticipantUpload> Participants,
    string? ServerFingerprint = null,
    string? ServerName = null,
    string Game = "aion2",
    int? BossNpcId = null,
    string? ContentServerKey = null,
    string? ServerDisplayName = null);

/// <summary>One equipped item of an uploaded profile.</summary>
public sealed record ProfileGearUpload(int Slot, int ItemId, int Enchant);

/// <summary>One learned skill of an uploaded profile.</summary>
public sealed record ProfileSkillUpload(int SkillId, int Level, int BaseLevel);

/// <summary>One Daevanion board of an uploaded profile and its active nodes.</summary>
public sealed record ProfileBoardUpload(int BoardId, List<int> NodeIds);

/// <summary>
/// A character's loadout; Source is "self" for the local character, "seen" for an inspected one.
/// ClassId and ClassVariant are the two parts of a class code (code / 4 and code % 4).
/// </summary>
public sealed record ProfileUpload(
    string Source,
    int? Level,
    int? ClassId,
    int? ClassVariant,
    List<ProfileGearUpload> Gear,
    IReadOnlyList<ProfileSkillUpload> Skills,
    IReadOnlyList<ProfileBoardUpload> Boards);

/// <summary>
/// One character of a profiles upload. The roster sends its public summary (PublicJson and the
/// figures beside it); the second constructor carries the full loadout (Faction, Guild, Profile),
/// as MainWindow.AddRosterParticipant builds it. Exposed marks the uploader's own character.
/// </summary>
public sealed record ProfileParticipantUpload(
    string Name,
    string ClassName,
    bool Exposed,
    string? PublicJson,
    int? GearScore,
    int? ItemLevel,
    int? EnchantedItems)
{
    public ProfileParticipantUpload(string name, string className, string faction, bool isSelf,
        string? guild, ProfileUpload profile)
        : this(name, className, isSelf, null, null, null, null)
    {
        Faction = faction;
        Guild = guild;
        Profile = profile;
    }

    public string? Faction { get; init; }
    public string? Guild { get; init; }
    public ProfileUpload? Profile { get; init; }
}

/// <summary>Characters seen on one server, uploaded without a fight.</summary>
public sealed record ProfilesUploadRequest(
    string AppVersion,
    string ServerFingerprint,
    string DisplayName,
    List<ProfileParticipantUpload> Participants,
    string Game);

/// <summary>The roster being gathered for an upload, and the directory its guilds come from.</summary>
public record struct UploadRosterHints(List<ProfileParticipantUpload> participants, Aion2EntityDirectory directory);
