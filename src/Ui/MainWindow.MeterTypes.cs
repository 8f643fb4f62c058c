/*
 * Defines the meter mode and scope choices for the main window, a reconciler for a per-room
 * resurrection stone count, and records that carry skill and pace data for the overlay. The
 * reconciler keeps the lowest absolute count seen in the current room, forgets it when the room
 * changes, and subtracts consumptions reported since the last resolve. OverlaySkillRow turns its
 * raw numbers into text in the current culture.
 */
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;
using AionDPS.Upload;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private enum MeterMode
    {
        Damage = 0,
        Heal = 1,
        Taken = 2,
    }

    private enum MeterScope
    {
        All = 0,
        Group = 1,
        Corps = 2,
        Self = 3,
    }
}

internal sealed class ResurrectionStoneCountReconciler
{
    private int? _roomId;
    private long? _visibleCount;
    private int _pendingConsumptions;

    public void ObserveConsumption(int count)
    {
        if (count <= 0) return;
        // Saturates instead of overflowing, so a pending total of int.MaxValue - 1 plus 5 becomes
        // int.MaxValue.
        _pendingConsumptions = _pendingConsumptions > int.MaxValue - count
            ? int.MaxValue
            : _pendingConsumptions + count;
    }

    public long? Resolve(int? roomId, long? absoluteCount)
    {
        // Any change of room id, including to or from null, drops the stored count so a previous
        // room's count cannot cap the new one.
        if (_roomId != roomId)
        {
            _roomId = roomId;
            _visibleCount = null;
        }

        if (absoluteCount is { } absolute)
        {
            absolute = Math.Max(0L, absolute);
            // Keeps the smaller of the stored and reported counts: stored 5 and reported 7 stays
            // 5.
            _visibleCount = _visibleCount is { } current
                ? Math.Min(current, absolute)
                : absolute;
        }

        // Pending consumptions wait until a count is known, then apply once: with 5 visible and 2
        // pending the result is 3, floored at 0.
        if (_pendingConsumptions > 0 && _visibleCount is { } remaining)
        {
            _visibleCount = Math.Max(0L, remaining - _pendingConsumptions);
            _pendingConsumptions = 0;
        }

        return _visibleCount;
    }

    public void Reset()
    {
        _roomId = null;
        _visibleCount = null;
        _pendingConsumptions = 0;
    }
}

public readonly record struct LiveSkillImpact(string Name, long Damage, int Hits, double SharePercent);

public sealed record OverlaySkillRow(
    string Name,
    long Damage,
    int Hits,
    int CritHits,
    double SharePercent,
    int Rank = 0,
    double FillPercent = 0,
    ImageSource? Icon = null)
{
    public string RankDisplay => Rank > 0
        ? Rank.ToString(System.Globalization.CultureInfo.CurrentCulture)
        : "";

    public Brush AccentBrush => CompactMeterPalette.Accent(1);

    public string DamageDisplay => PlayerRow.Compact(Damage);

    /// <summary>
    /// With 3 crits out of 8 hits this shows "37.5%". Zero hits shows a dash instead of dividing by
    /// zero.
    /// </summary>
    public string CritDisplay =>
        Hits <= 0
            ? "—"
            : (100.0 * CritHits / Hits).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "%";

    public string HitsDisplay => Hits.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string ShareDisplay =>
        SharePercent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "%";
}

internal sealed record OverlayRecordPace(
    TimeSpan Duration,
    IReadOnlyList<(TimeSpan At, long Damage)> Samples);
