/*
 * Keeps a lock-guarded picture of the local player's position and heading and of other entities'
 * positions. Accept feeds it one frame at a time and Snapshot reads it out. Accept picks a frame
 * by opcode, reads a varint entity id that starts two bytes in, then reads either three
 * little-endian floats for coordinates or one float for heading; a frame that fails any check
 * changes nothing. Snapshot clears everything when the map id changes and prunes positions older
 * than 15 seconds. It returns only entities whose template is a catalog pet source, whose pet is
 * unfinished and which lie within the radius, pinned first, then nearest, at most 20.
 */
using System.Buffers.Binary;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Pets;

public sealed class PetRadarDecoder
{
    /// <summary>
    /// Limit compared against the distance between the self fix and an entity, both taken from raw
    /// coordinates divided by 100.
    /// </summary>
    public const double NearbyRadiusMeters = 150.0;

    /// <summary>
    /// Guards every field below; Reset, Accept and Snapshot each hold it for their whole body, so a
    /// snapshot never sees a half-applied frame.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Latest position per entity id: a repeated id overwrites its entry, and Snapshot removes
    /// entries older than 15 seconds.
    /// </summary>
    private readonly Dictionary<int, Position> _positions = new();
    private Position? _self;
    private double? _heading;
    private DateTime? _headingAtUtc;
    /// <summary>
    /// The last map id passed to Snapshot, kept only to notice a change of map; Reset forgets it,
    /// so the next Snapshot cannot see a change.
    /// </summary>
    private uint? _mapId;

    public void Reset()
    {
        lock (_gate)
        {
            _positions.Clear();
            _self = null;
            _heading = null;
            _headingAtUtc = null;
            _mapId = null;
        }
    }

    public bool Accept(Aion2ObservedFrame frame, int localPlayerId)
    {
        // A negative id rejects every frame, including entity-position frames that never compare
        // against it.
        if (localPlayerId < 0)
            return false;
        // Stored times are UTC so they can be subtracted from the UTC clock that Snapshot uses.
        var seenAt = frame.Timestamp.ToUniversalTime();
        var data = frame.Data.AsSpan();

        lock (_gate)
        {
            // Self fix: the entity must be the local player, and the coordinates are the last 12
            // bytes of the frame, whatever lies between.
            if (frame.Opcode == 0x2A38
                && TryReadEntity(data, out var selfId, out _)
                && selfId == localPlayerId
                && TryReadTrailingCoordinates(data, out var selfX, out var selfY))
            {
                _self = new Position(selfX, selfY, seenAt);
                return true;
            }

            // Coordinates follow the varint id after one skipped byte, or two for 0x1A37. For
            // example, a one-byte id ends at offset 3, so 0x1A37 reads from offset 5 and the other
            // two opcodes read from 4.
            if (frame.Opcode is 0x1A37 or 0x1B37 or 0x1C37
                && TryReadEntity(data, out var entityId, out var offset))
            {
                int coordinateOffset = offset + (frame.Opcode == 0x1A37 ? 2 : 1);
                if (TryReadCoordinates(data, coordinateOffset, out var x, out var y))
                {
                    // Any id is stored here, the local player's included.
                    _positions[entityId] = new Position(x, y, seenAt);
                    return true;
                }
            }

            // Heading is taken only from the local player's own frames.
            if (frame.Opcode == 0x0238
                && TryReadEntity(data, out var moveId, out _)
                && moveId == localPlayerId
                && TryReadHeading(data, out var heading))
            {
                _heading = heading;
                _headingAtUtc = seenAt;
                return true;
            }
        }

        // False means no rule matched or a read failed; the state is unchanged.
        return false;
    }

    /// <summary>
    /// Despite the name, this also mutates state: it clears on a map change and drops stale
    /// positions. npcTemplateOf maps an entity id to a template id or null, and progress and
    /// pinnedPetIds are keyed by pet id.
    /// </summary>
    public PetRadarState Snapshot(
        DateTime nowUtc,
        Func<int, int?> npcTemplateOf,
        IReadOnlyDictionary<int, PetProgressState>? progress = null,
        IReadOnlySet<int>? pinnedPetIds = null,
        uint? currentMapId = null)
    {
        lock (_gate)
        {
            var now = nowUtc.ToUniversalTime();
            // Only a change between two known ids clears. Passing 5, then null, then 7: the null
            // keeps 5 remembered, so the 7 still clears.
            if (currentMapId is { } observedMapId && _mapId is { } knownMapId && observedMapId != knownMapId)
            {
                _positions.Clear();
                _self = null;
                _heading = null;
                _headingAtUtc = null;
            }
            if (currentMapId.HasValue)
                _mapId = currentMapId;
            var self = _self;
            var heading = _heading;
            var monsters = new List<PetRadarMonster>();

            // With no self fix, no distances exist, so the list stays empty and stale positions
            // are not pruned either.
            if (self is not null)
            {
                // Iterates a copy so entries can be removed inside the loop.
                foreach (var (entityId, position) in _positions.ToArray())
                {
                    if (now - position.SeenAtUtc > TimeSpan.FromSeconds(15))
                    {
                        _positions.Remove(entityId);
                        continue;
                    }
                    var templateId = npcTemplateOf(entityId);
                    if (!templateId.HasValue || !PetCatalog.AllSources.TryGetValue(templateId.Value, out var source))
                        continue;
                    var petProgress = progress?.GetValueOrDefault(source.PetId);
                    // A pet at level 3 or above, or with exactly 0 left to max, is hidden; an
                    // entity with no progress record is kept.
                    if (petProgress is not null && petProgress.Level >= 3)
                        continue;
                    if (petProgress?.ToMax == 0)
                        continue;
                    double dx = position.X - self.X;
                    double dy = position.Y - self.Y;
                    var distance = Math.Sqrt((dx * dx) + (dy * dy));
                    if (distance > NearbyRadiusMeters)
                        continue;
                    // The angle is from atan2 plus 90 degrees, wrapped to 0–360: dx 0, dy 10 gives
                    // 90 + 90 = 180, and dx 10, dy 0 gives 90.
                    var bearing = NormalizeDegrees(Math.Atan2(dy, dx) * 180.0 / Math.PI + 90.0);
                    // Pinned is true only when the set exists and holds the pet; the remaining
                    // count falls back to 105 without a progress record.
                    monsters.Add(new PetRadarMonster(
                        entityId, templateId.Value, source.PetId, source.DisplayName, position.X, position.Y,
                        distance, bearing, position.SeenAtUtc, pinnedPetIds?.Contains(source.PetId) == true,
                        petProgress?.ToMax ?? 105));
                }
            }

            // Ages are clamped at 0, so a fix stamped after nowUtc reports 0 rather than a
            // negative age.
            return new PetRadarState
            {
                CurrentMapId = currentMapId,
                X = self?.X,
                Y = self?.Y,
                FixAtUtc = self?.SeenAtUtc,
                FixAgeMs = self is null ? null : Math.Max(0, (long)(now - self.SeenAtUtc).TotalMilliseconds),
                HeadingDegrees = heading,
                HeadingAtUtc = heading is null ? null : _headingAtUtc,
                HeadingAgeMs = heading is null || _headingAtUtc is null
                    ? null
                    : Math.Max(0, (long)(now - _headingAtUtc.Value).TotalMilliseconds),
                FixSource = self is null ? null : "movement",
                HeadingSource = heading is null ? null : "skill",
                Monsters = monsters.OrderByDescending(monster => monster.Pinned)
                                   .ThenBy(monster => monster.DistanceMeters)
                                   .Take(20)
                                   .ToArray()
            };
        }
    }

    private bool TryReadHeading(ReadOnlySpan<byte> data, out double heading)
    {
        heading = 0;
        if (data.Length < 10)
            return false;
        // Reads the float that starts 8 bytes before the end, rejects non-finite values and values
        // outside [0, 360), then rotates by 90: raw 300 becomes 390, which wraps to 30.
        float raw = BinaryPrimitives.ReadSingleLittleEndian(data[^8..]);
        if (!float.IsFinite(raw) || raw is < 0 or >= 360)
            return false;
        heading = NormalizeDegrees(raw + 90f);
        return true;
    }

    private static bool TryReadEntity(ReadOnlySpan<byte> data, out int entity, out int offset)
    {
        entity = 0; offset = 2;
        // The varint starts at offset 2 and offset ends just past it; ids of 0 or above
        // int.MaxValue are rejected, and frames shorter than 4 bytes are refused.
        if (data.Length < 4 || !TryReadVarint(data, ref offset, out long value) || value is <= 0 or > int.MaxValue) return false;
        entity = (int)value;
        return true;
    }

    private static bool TryReadTrailingCoordinates(ReadOnlySpan<byte> data, out double x, out double y)
    {
        x = 0; y = 0;
        // Uses the final 12 bytes but insists on at least 14, which leaves room for the two bytes
        // before the id.
        return data.Length >= 14 && TryReadCoordinates(data, data.Length - 12, out x, out y);
    }

    private static bool TryReadCoordinates(ReadOnlySpan<byte> data, int offset, out double x, out double y)
    {
        x = 0; y = 0;
        if (offset < 0 || data.Length - offset < 12) return false;
        float xRaw = BinaryPrimitives.ReadSingleLittleEndian(data[offset..]);
        float yRaw = BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 4)..]);
        float z = BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 8)..]);
        // Raw x and y must each have a magnitude from 1,000 to 1,000,000, while z is only checked
        // and then dropped; a raw x of 250000 yields 2500.
        if (!float.IsFinite(xRaw) || !float.IsFinite(yRaw) || !float.IsFinite(z)
            || Math.Abs(xRaw) is < 1_000f or > 1_000_000f || Math.Abs(yRaw) is < 1_000f or > 1_000_000f
            || Math.Abs(z) > 1_000_000f) return false;
        x = xRaw / 100.0; y = yRaw / 100.0;
        return true;
    }

    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int offset, out long value)
    {
        value = 0; int shift = 0;
        // Seven bits per byte, low bits first, with the high bit meaning more bytes follow, for at
        // most 5 bytes. Bytes 0xAC 0x02 give 44 + (2 << 7) = 300. Running off the end, or five
        // bytes that all continue, fails.
        for (int i = 0; i < 5 && offset < data.Length; i++)
        {
            byte b = data[offset++];
            value |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return true;
            shift += 7;
        }
        return false;
    }

    /// <summary>
    /// The C# remainder keeps the sign, so adding 360 and taking the remainder again maps -90 to
    /// 270 and 450 to 90.
    /// </summary>
    private static double NormalizeDegrees(double value) => ((value % 360) + 360) % 360;

    private sealed record Position(double X, double Y, DateTime SeenAtUtc);
}
