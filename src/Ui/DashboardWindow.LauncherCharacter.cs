/*
 * Builds the character payload for the launcher web view and handles two launcher commands:
 * loading an official profile and copying a profile link. The payload merges the meter's character
 * directory with the item, skill and daevanion catalogs. Where a catalog lacks an icon, it falls
 * back to cached official artwork. That artwork is used only when _launcherArtworkKey matches the
 * current local character's "name:server" key. SendLauncherCharacterState posts this payload first
 * and only then starts the artwork refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Data;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    object? LauncherCharacterState()
    {
        // Saved characters are ordered by combat power, highest first, with ties broken by the
        // most recent sighting.
        var savedLogCharacters = _meter.GetCharacterChecklistSnapshots()
            .OrderByDescending(snapshot => snapshot.CombatPower)
            .ThenByDescending(snapshot => snapshot.LastSeenAtUtc)
            .Select(snapshot => (object?)LauncherChecklistCharacterState(snapshot))
            .ToArray();
        var directory = _meter.CharacterDirectory;
        var local = directory?.LocalCharacter;
        // With no directory or no local character, account is null but the saved list is still
        // returned.
        if (directory is null || local is null) return new { account = (object?)null, savedLogCharacters };
        // The class is taken from the combat-id lookup first, then from the class code, then the
        // literal placeholder.
        var className = directory.ClassOf(local.CombatId) ?? Aion2SkillNames.ClassFromCode(local.ClassCode) ?? "Desconhecida";
        var classIcon = LauncherClassIconUrl(className);
        var guild = directory.GuildOf(local.CombatId);
        var serverName = local.ServerId > 0 ? Aion2Servers.NameOf(local.ServerId) : "";
        var artworkKey = $"{local.Name}:{local.ServerId}";
        // The case-insensitive match means a key like "Name:1001" also matches "name:1001"; any
        // other key disables every artwork fallback.
        var officialArtwork = string.Equals(_launcherArtworkKey, artworkKey, StringComparison.OrdinalIgnoreCase) ? _launcherCharacterArtwork : null;
        var equipment = directory.LocalEquipment.Select(item => (Item: item, Info: Aion2ItemCatalog.Find(item.ItemId)))
            .OrderBy(x => x.Item.SlotIndex).ToList();
        // Only items found in the catalog count toward the average, and an empty set gives 0. For
        // example, levels 40 and 50 plus one unknown item give 45.0.
        var averageItemLevel = equipment.Where(x => x.Info is not null).Select(x => x.Info!.ItemLevel).DefaultIfEmpty(0).Average();
        var skillNames = Aion2SkillNames.Load();
        // Each board's icon comes from the catalog, else from artwork keyed by board id, else an
        // empty string.
        var daevanion = directory.LocalDaevanion.Select(board => new { boardId = board.BoardId, boardName = Aion2DaevanionCatalog.BoardName(board.BoardId), activeNodeIcon = Aion2DaevanionCatalog.ActiveNodeIcon(board.BoardId) ?? officialArtwork?.DaevanionIcons.GetValueOrDefault(board.BoardId) ?? "" }).ToArray();
        var activeDaevanionNodes = directory.LocalDaevanion.Sum(board => Aion2DaevanionCatalog.Summarize(board.BoardId, board.NodeIds).ActiveNodes);
        // Skills are kept only when their id is a multiple of 10,000, so 12340000 stays and
        // 12340001 is dropped. They are sorted by level descending, then by name.
        return new
        {
            account = (object?)new
        {
            // The fallback label is the first two letters uppercased, so "Gladiador" gives "GL";
            // names shorter than two characters give "?".
            nickname = local.Name, className, classIcon, classIconFallback = className.Length >= 2 ? className[..2].ToUpperInvariant() : "?",
            subtitle = $"{className} · Nível {local.Level}" + (string.IsNullOrWhiteSpace(guild) ? "" : " · " + guild),
            identity = (local.Restored ? "Dados salvos em " : "Atualizado pelo jogo em ") + local.ReceivedAt.ToString("dd/MM/yyyy HH:mm") + (string.IsNullOrWhiteSpace(serverName) ? "" : " · " + serverName),
            energy = averageItemLevel.ToString("0.0"), activeDaevanionNodes,
            equipment = equipment.Select(x => new { slot = x.Item.SlotIndex, slotName = Aion2ItemCatalog.SlotName(x.Item.SlotIndex), itemId = x.Item.ItemId, name = x.Info?.Name ?? "Desconhecido", grade = x.Info is null ? "" : Aion2ItemCatalog.GradeName(x.Info.Grade), category = x.Info is null ? "" : Aion2ItemCatalog.CategoryName(x.Info.Category), itemLevel = x.Info?.ItemLevel ?? 0, icon = x.Info?.IconLocalPath == null ? officialArtwork?.ItemIcons.GetValueOrDefault(x.Item.ItemId) : "/assets/aion2/items/icons/" + Uri.EscapeDataString(Path.GetFileName(x.Info.IconLocalPath)) }).ToArray(),
            skills = directory.LocalSkills.Where(skill => skill.SkillId % 10_000 == 0)
                .OrderByDescending(skill => skill.Level).ThenBy(skill => Aion2SkillNames.NameOf(skill.SkillId, skillNames))
                .Select(skill => new
                {
                    skillId = skill.SkillId,
                    name = Aion2SkillNames.NameOf(skill.SkillId, skillNames),
                    level = skill.Level,
                    icon = LauncherSkillIconUrl(skill.SkillId) ?? officialArtwork?.SkillIcons.GetValueOrDefault(skill.SkillId)
                }).ToArray(),
            daevanion
        },
            savedLogCharacters
        };
    }

    /// <summary>
    /// Returns null when the class catalog has no icon file for the name.
    /// </summary>
    static string? LauncherClassIconUrl(string className) =>
        ClassCatalog.IconFileName(className) is { } file ? "/assets/classes/icons/" + file : null;

    /// <summary>
    /// Only the file name of the catalog path is kept, URL-escaped under the skills asset folder.
    /// </summary>
    static string? LauncherSkillIconUrl(int skillId) =>
        Aion2SkillIcons.PathFor(skillId) is { } path
            ? "/assets/aion2/skills/icons/" + Uri.EscapeDataString(Path.GetFileName(path))
            : null;

    void SendLauncherCharacterState()
    {
        // The state is posted before the artwork refresh starts, so this payload uses whatever
        // artwork is already cached.
        PostLauncherState("character", LauncherCharacterState());
        RefreshLauncherCharacterArtworkAsync();
    }

    async System.Threading.Tasks.Task LoadLauncherOfficialCharacterAsync(LauncherWebCommand command)
    {
        var name = command.String("name")?.Trim() ?? "";
        var serverId = command.Int32("serverId") ?? 0;
        var server = Aion2Servers.RegionCodeOf(serverId);
        // The trimmed name must be 2 to 32 characters long and the server id must map to a region;
        // otherwise the command fails without any profile request.
        if (name.Length is < 2 or > 32 || server is null)
        {
            ReplyLauncher(command, false, "O personagem ainda não tem nome e servidor oficiais identificados.");
            return;
        }
        var profile = await _account.GetOfficialCharacterProfileAsync(server, serverId, name);
        ReplyLauncher(command, true, profile.Cached ? "Perfil carregado do cache oficial." : "Perfil oficial atualizado.", profile);
    }

    void ShareLauncherOfficialCharacter(LauncherWebCommand command)
    {
        var rawUrl = command.String("url") ?? "";
        // Only absolute HTTPS links on the one fixed host whose path starts with /personagem/ are
        // copied. The host and path checks ignore case, and a missing url fails.
        if (Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host.Equals("profiles.example", StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath.StartsWith("/personagem/", StringComparison.OrdinalIgnoreCase))
        {
            // AbsoluteUri copies the parsed, normalized form rather than the raw text.
            Clipboard.SetText(uri.AbsoluteUri);
            ReplyLauncher(command, true, "Link público do personagem copiado.");
            return;
        }
        ReplyLauncher(command, false, "O link do perfil ainda não está disponível.");
    }
}
