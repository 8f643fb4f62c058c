/*
 * Pairs the most recent client keepalive request with the next server segment carrying the
 * response pattern, and records the capture-time difference as ping. OnSegment does all the work
 * under one lock. The CurrentPingMs and History getters read the same state under that lock, and
 * History returns a copy.
 */
using AionDPS.Aion2.Capture;
using AionDPS.Combat.Sources;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Recognises the game client's keepalive round trip on the raw TCP capture.
/// Only requests that carry the client field marker are considered; the matching
/// response closes the pair and records a clock-free round-trip time. Plausibility
/// bounds discard samples that cannot be a direct round trip rather than smoothing them.
/// </summary>
internal sealed class Aion2PingTracker
{
    private const int MaxPingMs = 2000;
    /// <summary>
    /// CurrentPingMs reads null once no valid sample has arrived for 30 seconds of TickCount64
    /// time.
    /// </summary>
    private const long StaleAfterMs = 30_000;

    private readonly object _gate = new();
    private readonly List<PingSample> _history = new();
    /// <summary>
    /// Only the latest request time is kept; a newer request overwrites it, so the RTT runs from
    /// the last request.
    /// </summary>
    private long? _latestRequest;
    private long _lastSampleObservedAt;
    private int? _currentPingMs;

    public int? CurrentPingMs
    {
        get
        {
            lock (_gate)
                return _currentPingMs is null || Environment.TickCount64 - _lastSampleObservedAt > StaleAfterMs
                    ? null
                    : _currentPingMs;
        }
    }

    public IReadOnlyList<PingSample> History
    {
        get { lock (_gate) return _history.ToArray(); }
    }

    public void OnSegment(TcpSegment segment)
    {
        var timestamp = new DateTimeOffset(segment.Timestamp).ToUnixTimeMilliseconds();
        var data = segment.Payload.Span;

        lock (_gate)
        {
            if (!segment.FromServer)
            {
                if (HasPingRequest(data)) _latestRequest = timestamp;
                return;
            }

            // Scans every offset for the four-byte response pattern, requiring at least 12 bytes
            // from the match start.
            for (var index = 0; index + 12 <= data.Length; index++)
            {
                if (data[index] != 3 || data[index + 1] != 0x36 || data[index + 2] != 0 || data[index + 3] != 0)
                    continue;

                // A request at 1000 ms and a response at 1045 ms give 45. Clearing the request
                // means later responses without a new request record nothing.
                long? rtt = _latestRequest is null ? null : timestamp - _latestRequest.Value;
                _latestRequest = null;

                if (rtt is { } value && IsValid(value))
                {
                    _currentPingMs = (int)value;
                    _lastSampleObservedAt = Environment.TickCount64;
                    _history.Add(new PingSample(segment.Timestamp, (int)value));
                    // Keeps only the newest 10,000 samples.
                    if (_history.Count > 10_000) _history.RemoveRange(0, _history.Count - 10_000);
                }
                // Together with the loop increment this skips the whole 12-byte block, so matches
                // inside it are not counted.
                index += 11;
            }
        }
    }

    private static bool IsValid(long value) => value is >= 1 and <= MaxPingMs;

    private static bool HasPingRequest(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<byte> foreground = [0x05, 0x23, 0x0c, 0x0f];
        ReadOnlySpan<byte> background = [0x05, 0x23, 0x0d, 0x10];
        if (data.IndexOf(foreground) >= 0 || data.IndexOf(background) >= 0) return true;

        // Fallback check: the payload must split exactly into packets whose varint value minus 3
        // is the packet length, counted from the packet start. Any malformed step returns false,
        // and a 12- or 13-byte packet marks a ping.
        var offset = 0;
        var sawPingLength = false;
        while (offset < data.Length)
        {
            if (!TryReadVarint(data, offset, out var declaredLength, out var bytesRead)) return false;
            var packetLength = declaredLength - 3;
            if (packetLength <= 0 || offset + packetLength > data.Length) return false;
            sawPingLength |= packetLength is 12 or 13;
            offset += packetLength;
        }
        return sawPingLength;
    }

    /// <summary>
    /// Reads a little-endian base-128 value of at most 5 bytes: 0x96 0x01 reads as 22 + (1 &lt;&lt;
    /// 7) = 150, with bytes = 2.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, int offset, out int value, out int bytes)
    {
        value = 0;
        bytes = 0;
        var shift = 0;
        while (offset + bytes < data.Length && bytes < 5)
        {
            var current = data[offset + bytes++];
            value |= (current & 0x7f) << shift;
            if ((current & 0x80) == 0) return true;
            shift += 7;
        }
        return false;
    }
}
