/*
 * Icon strings keyed by item, skill and Daevanion integer id.
 */
namespace AionDPS.Aion2.Protocol;

public sealed record Aion2OfficialCharacterArtwork(
    IReadOnlyDictionary<int, string> ItemIcons,
    IReadOnlyDictionary<int, string> SkillIcons,
    IReadOnlyDictionary<int, string> DaevanionIcons);
