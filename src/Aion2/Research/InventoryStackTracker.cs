/*
 * Tracks the stack totals of a fixed set of item ids from opcode 6998 frames. Accept parses the
 * frame entries and records the latest total of each tracked item. A frame with ten or more
 * entries starts a burst that is taken as a full inventory listing, and that burst's totals are
 * also collected separately. Once 900 ms pass with no further frame, Snapshot commits the burst,
 * so tracked items missing from it drop to zero, and then sums the tracked totals. All state is
 * guarded by _gate.
 */
using System.Buffers.Binary;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Research;

internal sealed class InventoryStackTracker(IEnumerable<uint> trackedItems)
{
    public const int ItemChangeOpcode = 6998;
    /// <summary>
    /// A frame arriving within this gap of the previous one belongs to the same burst.
    /// </summary>
    private static readonly TimeSpan SnapshotBurstGap = TimeSpan.FromMilliseconds(900);

    private readonly object _gate = new();
    private readonly HashSet<uint> _trackedItems = [.. trackedItems];
    private readonly Dictionary<uint, ulong> _totals = [];
    /// <summary>
    /// Totals seen during the pending burst. Tracked items missing here become zero when the burst
    /// commits.
    /// </summary>
    private readonly Dictionary<uint, ulong> _snapshotTotals = [];
    private DateTime? _lastInventoryFrameAtUtc;
    private bool _snapshotPending;
    /// <summary>
    /// Once a burst has committed, Known stays true even if no tracked item has a total.
    /// </summary>
    private bool _hasAuthoritativeSnapshot;

    public void Reset()
    {
        lock (_gate)
        {
            _totals.Clear();
            _snapshotTotals.Clear();
            _lastInventoryFrameAtUtc = null;
            _snapshotPending = false;
            _hasAuthoritativeSnapshot = false;
        }
    }

    public bool Accept(Aion2ObservedFrame frame)
    {
        if (frame.Opcode != ItemChangeOpcode ||
            !TryReadEntries(frame.Data, out var entries))
            return false;

        var timestamp = frame.Timestamp.Kind == DateTimeKind.Utc
            ? frame.Timestamp
            : frame.Timestamp.ToUniversalTime();
        lock (_gate)
        {
            // A burst starts only on a large frame when no burst is pending or the last frame is
            // over 900 ms old. Example: 40-entry frames at 0 ms and 300 ms form one burst, and
            // another at 1300 ms starts a new one. Smaller frames inside a pending burst still add
            // to it.
            if (entries.Count >= 10 && (!_snapshotPending ||
                _lastInventoryFrameAtUtc is not { } lastFrame ||
                timestamp - lastFrame > SnapshotBurstGap))
            {
                _snapshotTotals.Clear();
                _snapshotPending = true;
            }

            foreach (var entry in entries)
            {
                if (!_trackedItems.Contains(entry.ItemId)) continue;
                // Removals write their total of 0 here as well.
                _totals[entry.ItemId] = entry.Total;
                if (_snapshotPending)
                    _snapshotTotals[entry.ItemId] = entry.Total;
            }
            // Every parsed frame, even one with no tracked items, extends the burst window.
            _lastInventoryFrameAtUtc = timestamp;
        }
        return true;
    }

    public InventoryStackSnapshot Snapshot(DateTime nowUtc)
    {
        if (nowUtc.Kind != DateTimeKind.Utc) nowUtc = nowUtc.ToUniversalTime();
        lock (_gate)
        {
            // Commit happens lazily, on the first Snapshot call made 900 ms or more after the last
            // frame.
            if (_snapshotPending && _lastInventoryFrameAtUtc is { } last &&
                nowUtc - last >= SnapshotBurstGap)
            {
                foreach (var itemId in _trackedItems)
                    _totals[itemId] = _snapshotTotals.GetValueOrDefault(itemId);
                _snapshotTotals.Clear();
                _snapshotPending = false;
                _hasAuthoritativeSnapshot = true;
            }

            ulong total = 0;
            var known = false;
            foreach (var itemId in _trackedItems)
            {
                if (!_totals.TryGetValue(itemId, out var quantity)) continue;
                known = true;
                // The sum saturates at ulong.MaxValue instead of wrapping and is then capped at
                // long.MaxValue.
                total = ulong.MaxValue - total < quantity ? ulong.MaxValue : total + quantity;
            }
            return new(_hasAuthoritativeSnapshot || known,
                total > long.MaxValue ? long.MaxValue : (long)total);
        }
    }

    internal static bool TryReadEntries(
        ReadOnlySpan<byte> frame,
        out IReadOnlyList<InventoryStackEntry> entries)
    {
        entries = [];
        // The header is 1B 56 followed by a one-byte entry count.
        if (frame.Length < 3 || frame[0] != 0x1B || frame[1] != 0x56)
            return false;
        int count = frame[2];
        if (count == 0)
        {
            entries = [];
            return true;
        }

        var decoded = new List<InventoryStackEntry>(count);
        int offset = 3;
        for (var entryIndex = 0; entryIndex < count; entryIndex++)
        {
            if (!TryReadHead(frame, offset, out var entry)) return false;
            decoded.Add(entry);
            if (entryIndex + 1 == count) break;

            // Entries vary in length, so the next entry is found by scanning from 37 bytes past
            // this one's start for the first position where a 22-byte head validates.
            int next = -1;
            for (var candidate = offset + 37; candidate <= frame.Length - 22; candidate++)
                if (TryReadHead(frame, candidate, out _))
                {
                    next = candidate;
                    break;
                }
            if (next < 0) return false;
            offset = next;
        }
        entries = decoded;
        return true;
    }

    /// <summary>
    /// The 22-byte head is laid out as follows. Byte 0 is the change kind 0–2 and byte 1 is 0 or 1.
    /// Bytes 2–5 hold a nonzero slot whose top byte must be zero. Bytes 6, 8 and 9 must be zero,
    /// and byte 7 is unchecked. Bytes 10–13 hold an item id in 100,000,000–999,999,999. Bytes 14–21
    /// hold a total that is 0 for a removal and otherwise from 1 up to below 2^40.
    /// </summary>
    private static bool TryReadHead(ReadOnlySpan<byte> frame, int at, out InventoryStackEntry entry)
    {
        entry = default;
        if (at < 0 || at + 22 > frame.Length) return false;
        var head = frame.Slice(at, 22);
        var change = head[0] switch
        {
            0 => InventoryChange.New,
            1 => InventoryChange.Changed,
            2 => InventoryChange.Removed,
            _ => (InventoryChange?)null,
        };
        if (change is null || head[1] > 1) return false;
        var slot = BinaryPrimitives.ReadUInt32LittleEndian(head.Slice(2, 4));
        var itemId = BinaryPrimitives.ReadUInt32LittleEndian(head.Slice(10, 4));
        var total = BinaryPrimitives.ReadUInt64LittleEndian(head.Slice(14, 8));
        var validTotal = change == InventoryChange.Removed ? total == 0 : total is >= 1 and < 1UL << 40;
        var reserved = slot == 0 || head[5] != 0 || head[6] != 0 || head[8] != 0 || head[9] != 0;
        if (reserved || itemId is < 100_000_000U or >= 1_000_000_000U || !validTotal) return false;
        entry = new(itemId, total, change.Value);
        return true;
    }
}

internal readonly record struct InventoryStackEntry(uint ItemId, ulong Total, InventoryChange Change);

internal readonly record struct InventoryStackSnapshot(bool Known, long Total);
