/*
 * Builds profile identifiers and upload payloads from the Aion2 entity directory. ProfileIdOf maps
 * the row whose name matches the local character to that character's CombatId, and every other row
 * to its object id. BuildProfileUpload has two cases. For the local player it returns a "self"
 * payload with level, class, gear, skills and Daevanion boards. For other players it returns a
 * "seen" payload with class, gear and faction only.
 */
using AionDPS.Aion2;
using AionDPS.Upload;
using System.Linq;
using System.Windows;
namespace AionDPS.Ui;
public partial class MainWindow
{
    private int ProfileIdOf(PlayerRow row)
    {
        Aion2EntityDirectory? directory = _source?.Entities as Aion2EntityDirectory;
        // The local row is matched by name, not by object id, and then mapped to the character's
        // CombatId.
        return directory?.LocalCharacter is { } local && row.Name == local.Name
            ? local.CombatId
            : row.ObjectId;
    }

    // Profile payload: the local player's current identity or a seen player's last-known
    // loadout, tagged with where it came from. Null when neither is known.
    private ProfileUpload? BuildProfileUpload(int objectId)
    {
        Aion2EntityDirectory? directory = _source?.Entities as Aion2EntityDirectory;
        if (directory is null)
        {
            return null;
        }

        if (directory.IsLocalPlayer(objectId) && directory.LocalCharacter is { } local)
        {
            int code = local.ClassCode;
            // The class code is valid only when code % 4 is 1 or 2 and code / 4 is 1 to 8.
            // Example: 13 gives 3 and 1, so it is sent as 3 and 1. Example: 12 has remainder 0, so
            // both values are null.
            bool validClass = code % 4 is >= 1 and <= 2 && code / 4 is >= 1 and <= 8;
            return new ProfileUpload(
                "self",
                local.Level,
                validClass ? code / 4 : null,
                validClass ? code % 4 : null,
                directory.LocalEquipment.Select(i => new ProfileGearUpload(i.SlotIndex, i.ItemId, i.Enchant)).ToList(),
                directory.LocalSkills.Select(s => new ProfileSkillUpload(s.SkillId, s.Level, s.BaseLevel)).ToList(),
                directory.LocalDaevanion.Select(b => new ProfileBoardUpload(b.BoardId, b.NodeIds.ToList())).ToList());
        }

        // For other players only the last seen profile is available. It carries no level, and
        // empty skill and board lists are sent.
        Aion2SeenProfile? seen = directory.SeenProfileOf(objectId);
        return seen is null
            ? null
            : new ProfileUpload(
                "seen",
                null,
                seen.ClassId,
                seen.Faction,
                seen.Gear.Select(i => new ProfileGearUpload(i.SlotIndex, i.ItemId, i.Enchant)).ToList(),
                System.Array.Empty<ProfileSkillUpload>(),
                System.Array.Empty<ProfileBoardUpload>());
    }
}
