using System.Globalization;
using AionDPS.Combat;

namespace AionDPS.Ui;

/// <summary>The meter's Abyss rules that need no WPF, so that Combat/SelfCheckAbyssPvp.cs compiles in both builds.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Formats grouped numbers with a dot, so 1234567 shows as 1.234.567.
    /// </summary>
    private static readonly NumberFormatInfo DotGroupedNumberFormat = new()
    {
        NumberGroupSeparator = "."
    };

    /// <summary>
    /// With no decoded flag, the zone counts as abyss only on live maps 20, 22 and 23; a decoded
    /// true or false always wins over the map id.
    /// </summary>
    internal static bool ResolveAbyssActive(bool? decodedActive, uint? liveMapId) =>
        decodedActive ?? liveMapId is 20 or >= 22 and <= 23;

    internal enum AbyssCombatKind { None, Pvp, Mobs }

    /// <summary>
    /// Only damage touching the own side counts, so fights between other groups in the zone never
    /// flip the mode.
    /// </summary>
    internal static AbyssCombatKind ClassifyAbyssCombat(
        IReadOnlyList<DamageEvent> damage, IReadOnlySet<int> ownSideIds, Func<int, bool> isPlayer)
    {
        var latest = AbyssCombatKind.None;
        var latestAt = DateTime.MinValue;
        foreach (var hit in damage)
        {
            if (hit.IsHeal || hit.Amount <= 0) continue;
            if (!ownSideIds.Contains(hit.SourceObjectId) && !ownSideIds.Contains(hit.TargetObjectId)) continue;
            var sourcePlayer = isPlayer(hit.SourceObjectId);
            var targetPlayer = isPlayer(hit.TargetObjectId);
            // A hit is PvP only between two distinct players; exactly one player side means mobs;
            // two non-players or self-damage classify as nothing and are ignored.
            var kind = sourcePlayer && targetPlayer && hit.SourceObjectId != hit.TargetObjectId
                ? AbyssCombatKind.Pvp : sourcePlayer != targetPlayer ? AbyssCombatKind.Mobs : AbyssCombatKind.None;
            // Using >= lets a later hit with an equal timestamp override, so the kind of the most
            // recent qualifying hit wins regardless of list order.
            if (kind != AbyssCombatKind.None && hit.Timestamp >= latestAt)
            {
                latestAt = hit.Timestamp;
                latest = kind;
            }
        }
        return latest;
    }

    /// <summary>
    /// With the filter on, the meter follows a target automatically only when the local player
    /// hit it among the recent events; with the filter off, any target may be followed.
    /// </summary>
    internal static bool CanAutoFollowTarget(int targetId, bool filterOn, int localPlayerId, IReadOnlyList<DamageEvent> recent) =>
        !filterOn || recent.Any(hit => !hit.IsHeal && hit.SourceObjectId == localPlayerId && hit.TargetObjectId == targetId);

    /// <summary>Minutes and seconds of the Abyss session, with hours in front once it passes one.</summary>
    internal static string FormatAbyssSessionDuration(TimeSpan duration) => duration.TotalHours >= 1
        ? $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}"
        : $"{duration.Minutes:00}:{duration.Seconds:00}";

    /// <summary>Abyss points gained or lost, signed (a true minus sign) and dot-grouped: "+ 1.250", "− 250".</summary>
    internal static string FormatSignedAbyssPoints(long points) =>
        (points > 0 ? "+ " : points < 0 ? "\u2212 " : "") + Math.Abs(points).ToString("N0", DotGroupedNumberFormat);
}
