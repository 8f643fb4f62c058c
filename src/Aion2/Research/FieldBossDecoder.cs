/*
 * Decodes opcode 401 frames into per-map lists of boss readings and keeps the latest snapshot for
 * each map. Accept checks the opcode and runs TryDecode. It then fills in a missing time on each
 * alive entry, taking it from the same map's previous snapshot or from the observation time, and
 * stores the result both per map and as the current Snapshot. TryDecode checks a fixed header and
 * a count, then TryDecodeEntries parses the entries recursively, backtracking where a time field
 * may sit after an optional padding byte. ReplaceSnapshots resets the per-map state to the newest
 * given snapshot per map.
 */
using System.Buffers.Binary;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Research;

public sealed class FieldBossDecoder
{
    public const int Opcode = 401;
    private const int MaxEntries = 256;
    private static readonly long EarliestSupportedTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    private static readonly long LatestSupportedTime = new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    /// <summary>
    /// Keyed by map id, so each map holds at most one snapshot: the one last accepted or loaded.
    /// </summary>
    private readonly Dictionary<uint, FieldBossSnapshot> _snapshotsByMap = [];

    public FieldBossSnapshot Snapshot { get; private set; } = FieldBossSnapshot.Empty;
    /// <summary>
    /// Builds a new list on every read, ordered by map id.
    /// </summary>
    public IReadOnlyList<FieldBossSnapshot> Snapshots => [.. _snapshotsByMap.Values.OrderBy(snapshot => snapshot.MapId)];

    public void ReplaceSnapshots(IEnumerable<FieldBossSnapshot> snapshots)
    {
        _snapshotsByMap.Clear();
        // Map id 0 is dropped, and each map keeps only its newest snapshot. Because the descending
        // sort is stable, a tie on ObservedAtUtc keeps the one that came first in the input.
        foreach (var snapshot in snapshots
                     .Where(snapshot => snapshot.MapId != 0)
                     .GroupBy(snapshot => snapshot.MapId)
                     .Select(group => group.OrderByDescending(snapshot => snapshot.ObservedAtUtc).First()))
            _snapshotsByMap[snapshot.MapId] = Clone(snapshot);
        // The current Snapshot becomes the newest one across all maps, or Empty when nothing was
        // kept.
        Snapshot = _snapshotsByMap.Values
            .OrderByDescending(snapshot => snapshot.ObservedAtUtc)
            .FirstOrDefault() ?? FieldBossSnapshot.Empty;
    }

    public bool Accept(Aion2ObservedFrame frame)
        => Accept(frame.Opcode, frame.Data, frame.Timestamp.ToUniversalTime());

    public bool Accept(int opcode, ReadOnlySpan<byte> frame, DateTime? observedAtUtc = null)
    {
        if (opcode != Opcode || !TryDecode(frame, out var mapId, out var entries)) return false;
        var observedAt = (observedAtUtc ?? DateTime.UtcNow).ToUniversalTime();
        var observedMilliseconds = new DateTimeOffset(observedAt).ToUnixTimeMilliseconds();
        // The entries of this map's prior snapshot, keyed by id, so that known times can be
        // carried forward.
        var previousEntries = _snapshotsByMap.TryGetValue(mapId, out var previous)
            ? previous.Entries.ToDictionary(entry => entry.Id)
            : [];
        var decodedEntries = entries.Select(entry =>
        {
            if (!entry.Alive) return entry;
            // A decoded positive time wins. Otherwise the time of the same id's earlier alive
            // entry is used, and failing that the observation time. Example: decoded 0 and
            // previous alive 5000 gives 5000, while decoded 0 with no previous entry gives
            // observedMilliseconds. Dead entries return above unchanged, even with a zero time.
            var timeMilliseconds = entry.TimeMilliseconds > 0 ? entry.TimeMilliseconds
                : previousEntries.TryGetValue(entry.Id, out var oldEntry) && oldEntry.Alive && oldEntry.TimeMilliseconds > 0 ? oldEntry.TimeMilliseconds
                : observedMilliseconds;
            return entry with { TimeMilliseconds = timeMilliseconds };
        }).ToArray();
        Snapshot = new FieldBossSnapshot(mapId, observedAt, decodedEntries);
        _snapshotsByMap[mapId] = Snapshot;
        return true;
    }

    private static FieldBossSnapshot Clone(FieldBossSnapshot snapshot) => new(snapshot.MapId,
        snapshot.ObservedAtUtc.ToUniversalTime(),
        snapshot.Entries.ToArray());

    internal static bool TryDecode(
        ReadOnlySpan<byte> frame,
        out uint mapId,
        out List<FieldBossReading> entries)
    {
        mapId = 0;
        entries = [];
        // A valid frame has at least 9 bytes: the header 01 91 00 00, a 4-byte map id and at least
        // one count byte.
        if (frame.Length < 9 || frame[0] != 0x01 || frame[1] != 0x91 || frame[2] != 0 || frame[3] != 0)
            return false;
        mapId = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(4, 4));
        // Map id 0, or one above 1,000,000, rejects the frame.
        if (mapId is > 1_000_000U or 0) return false;
        var offset = 8;
        if (!TryReadVarUInt(frame, ref offset, out var count) || count > MaxEntries) return false;
        // Bytes after the last entry are not checked. On failure the caller gets false and a fresh
        // empty list.
        return TryDecodeEntries(frame, offset, (int)count, entries) || Invalid(out entries);
    }

    /// <summary>
    /// Each call decodes one entry and recurses for the rest, and it returns true only once all the
    /// counted entries parse. An entry is a tag byte (0 dead, 1 alive), a varint id in
    /// 1,000–10,000,000 that is unique within the frame, three float coordinates only when alive,
    /// and an 8-byte time.
    /// </summary>
    private static bool TryDecodeEntries(ReadOnlySpan<byte> frame, int offset, int remaining, List<FieldBossReading> entries)
    {
        if (remaining == 0) return true;
        if (offset >= frame.Length) return false;
        var tag = frame[offset++];
        if (tag > 1 || !TryReadVarUInt(frame, ref offset, out var id)
            || id is < 1_000 or > 10_000_000
            || entries.Any(entry => entry.Id == id)) return false;
        if (tag == 0)
        {
            // The time is tried at the offset and then one byte later. If the rest of the frame
            // fails to parse after the first choice, that entry is removed and the second is
            // tried, so the ambiguity is settled by whichever choice lets every entry parse.
            foreach (var padding in (int[])[0, 1])
            {
                var timeOffset = offset + padding;
                if (timeOffset + 8 > frame.Length) continue;
                var time = BinaryPrimitives.ReadInt64LittleEndian(frame[timeOffset..]);
                if (!PlausibleTime(time)) continue;
                entries.Add(new FieldBossReading(id, false, null, null, null, time));
                if (TryDecodeEntries(frame, timeOffset + 8, remaining - 1, entries)) return true;
                entries.RemoveAt(entries.Count - 1);
            }
            return false;
        }
        // 12 coordinate bytes plus at least 8 bytes for the time.
        if (offset + 20 > frame.Length) return false;
        var x = BinaryPrimitives.ReadSingleLittleEndian(frame[offset..]);
        var y = BinaryPrimitives.ReadSingleLittleEndian(frame[(offset + 4)..]);
        var z = BinaryPrimitives.ReadSingleLittleEndian(frame[(offset + 8)..]);
        if (!PlausibleCoordinate(x) || !PlausibleCoordinate(y) || !PlausibleCoordinate(z)) return false;
        offset += 12;
        foreach (var padding in (int[])[0, 1])
        {
            var timeOffset = offset + padding;
            if (timeOffset + 8 > frame.Length) continue;
            var time = BinaryPrimitives.ReadInt64LittleEndian(frame[timeOffset..]);
            if (!PlausibleTime(time)) continue;
            entries.Add(new FieldBossReading(id, true, x, y, z, time));
            if (TryDecodeEntries(frame, timeOffset + 8, remaining - 1, entries)) return true;
            entries.RemoveAt(entries.Count - 1);
        }
        return false;
    }

    private static bool PlausibleCoordinate(float value)
        => float.IsFinite(value) && Math.Abs(value) <= 10_000_000.0f;

    /// <summary>
    /// Zero is accepted as an unknown time. Any other value must fall between 2020 and 2100 UTC in
    /// Unix milliseconds.
    /// </summary>
    private static bool PlausibleTime(long timeMilliseconds)
        => timeMilliseconds == 0 || timeMilliseconds >= EarliestSupportedTime && timeMilliseconds <= LatestSupportedTime;

    private static bool Invalid(out List<FieldBossReading> entries)
    {
        entries = [];
        return false;
    }

    /// <summary>
    /// Reads 7 bits per byte, low bits first, and a set high bit means another byte follows.
    /// Example: 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150. It fails with value 0 after five
    /// continuing bytes or at the end of data, and the offset stays advanced either way.
    /// </summary>
    private static bool TryReadVarUInt(ReadOnlySpan<byte> data, ref int offset, out uint value)
    {
        value = 0;
        var shift = 0;
        for (var i = 0; i < 5 && offset < data.Length; i++)
        {
            var next = data[offset++];
            value |= (next & 0x7Fu) << shift;
            if ((next & 0x80) == 0) return true;
            shift += 7;
        }
        value = 0;
        return false;
    }
}
