/*
 * Picks out the one connection in captured packets that carries game traffic, then tags each of
 * its packets by direction. Before a lock, TryClassify counts signature-bearing packets for each
 * exact device, address and port tuple, and locks the first tuple that builds enough evidence;
 * tuples that are not local relays are held back for a grace period. After a lock, matching
 * packets pass straight through, and another tuple can take over only by building the same
 * evidence. LockKnown sets the flow directly. One lock object guards every read and write of the
 * shared state.
 */
namespace AionDPS.Aion2.Capture;

// Locks onto the game's flow in the capture by the protocol's own bytes instead of
// fixed ports, which Aion 2 can renegotiate without notice.
internal sealed class AdaptiveGameFlowDetector
{
    /// <summary>
    /// Each sequence is searched for anywhere in a payload, and one match is enough to count the
    /// packet as evidence.
    /// </summary>
    static readonly byte[][] Signatures =
    [
        [0x0E, 0x00, 0x36],
        [0x06, 0x00, 0x36]
    ];

    /// <summary>
    /// A tuple needs 12 signature packets, each no more than 3000 ms after the previous one for
    /// that tuple. A longer gap restarts its count at 1.
    /// </summary>
    const int SignatureThreshold = 12;
    const long SignatureWindowMs = 3000;
    /// <summary>
    /// While a locked relay flow has been seen within the last 5000 ms, a non-relay tuple cannot
    /// take it over.
    /// </summary>
    const long RelayGraceMs = 2500;
    const long LockedFlowIdleMs = 5000;

    readonly object _gate = new();
    readonly Dictionary<FlowKey, Candidate> _candidates = [];
    /// <summary>
    /// A value of -1 in either timestamp means not yet set.
    /// </summary>
    FlowKey? _locked;
    long _firstCandidateAt = -1;
    long _lockedLastSeenAt = -1;

    public string? LockedDevice
    {
        get
        {
            lock (_gate)
            {
                return _locked?.Device;
            }
        }
    }

    public int? LockedServerPort
    {
        get
        {
            lock (_gate)
            {
                return _locked?.ServerPort;
            }
        }
    }

    public bool HasLockedFlow
    {
        get
        {
            lock (_gate)
            {
                return _locked != null;
            }
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when either endpoint matches the
    /// locked server address and port, whatever the client side is.
    /// </summary>
    public bool LooksLikeReconnect(
        string device,
        string sourceAddress,
        int sourcePort,
        string destinationAddress,
        int destinationPort)
    {
        lock (_gate)
        {
            var locked = _locked;
            if (locked == null || !device.Equals(locked.Device,
                    StringComparison.OrdinalIgnoreCase))
                return false;

            return sourceAddress == locked.ServerAddress &&
                   sourcePort == locked.ServerPort ||
                   destinationAddress == locked.ServerAddress &&
                   destinationPort == locked.ServerPort;
        }
    }

    /// <summary>
    /// fromServer decides which endpoint is stored as the server. Any existing lock is replaced and
    /// all evidence is discarded.
    /// </summary>
    public bool LockKnown(
        string device,
        bool localRelay,
        string sourceAddress,
        int sourcePort,
        string destinationAddress,
        int destinationPort,
        bool fromServer,
        long nowMs)
    {
        lock (_gate)
        {
            var key = fromServer
                ? new FlowKey(device, sourceAddress, sourcePort,
                    destinationAddress, destinationPort, localRelay)
                : new FlowKey(device, destinationAddress, destinationPort,
                    sourceAddress, sourcePort, localRelay);
            // Record equality compares all six fields, so a change in LocalRelay alone also counts
            // as changed.
            var changed = _locked != key;
            _locked = key;
            _lockedLastSeenAt = nowMs;
            _candidates.Clear();
            _firstCandidateAt = -1;
            return changed;
        }
    }

    /// <summary>
    /// A true result means the packet belongs to the locked flow, with fromServer giving its
    /// direction; false means the caller should skip it.
    /// </summary>
    public bool TryClassify(
        string device,
        bool localRelay,
        string sourceAddress,
        int sourcePort,
        string destinationAddress,
        int destinationPort,
        ReadOnlySpan<byte> payload,
        long nowMs,
        out bool fromServer,
        out bool justLocked)
    {
        lock (_gate)
        {
            justLocked = false;
            fromServer = false;

            var locked = _locked;
            if (locked != null)
            {
                if (device.Equals(locked.Device,
                                 StringComparison.OrdinalIgnoreCase) &&
                    sourceAddress == locked.ServerAddress &&
                    sourcePort == locked.ServerPort &&
                    destinationAddress == locked.ClientAddress &&
                    destinationPort == locked.ClientPort)
                {
                    _lockedLastSeenAt = nowMs;
                    fromServer = true;
                    return true;
                }

                if (device.Equals(locked.Device,
                                 StringComparison.OrdinalIgnoreCase) &&
                    sourceAddress == locked.ClientAddress &&
                    sourcePort == locked.ClientPort &&
                    destinationAddress == locked.ServerAddress &&
                    destinationPort == locked.ServerPort)
                {
                    _lockedLastSeenAt = nowMs;
                    fromServer = false;
                    return true;
                }

                // With a flow locked, packets that are not the game's (security software among
                // them) can show other ports as the "server", so only game packets go on.
                if (!ContainsGameSignature(payload)) return false;

                // The source is keyed as the server, so a lock taken through this path always
                // reports fromServer true.
                var reconnectCandidate = new FlowKey(device, sourceAddress,
                    sourcePort, destinationAddress, destinationPort,
                    localRelay);
                if (!_candidates.TryGetValue(reconnectCandidate, out var reconnectEvidence)
                    || nowMs - reconnectEvidence.LastSignatureAt > SignatureWindowMs)
                {
                    reconnectEvidence = new Candidate();
                    _candidates[reconnectCandidate] = reconnectEvidence;
                }

                reconnectEvidence.Count++;
                reconnectEvidence.LastSignatureAt = nowMs;
                // Example: the relay flow was last seen at 10000 ms and this tuple reaches 12 at
                // 13000 ms. Since 3000 < 5000, it is refused but keeps its evidence. A signature
                // packet at 15000 ms takes the lock.
                var keepRelayLock = _lockedLastSeenAt >= 0 &&
                    nowMs - _lockedLastSeenAt < LockedFlowIdleMs &&
                    locked.LocalRelay && !localRelay;
                if (reconnectEvidence.Count < SignatureThreshold ||
                    keepRelayLock) return false;

                _locked = reconnectCandidate;
                _lockedLastSeenAt = nowMs;
                _candidates.Clear();
                _firstCandidateAt = -1;
                fromServer = true;
                justLocked = true;
                return true;
            }

            if (!ContainsGameSignature(payload))
                return false;

            var candidate = new FlowKey(
                device, sourceAddress, sourcePort,
                destinationAddress, destinationPort, localRelay);

            // Only the first signature packet before a lock starts the grace clock.
            if (_firstCandidateAt < 0)
                _firstCandidateAt = nowMs;

            if (!_candidates.TryGetValue(candidate, out var evidence)
                || nowMs - evidence.LastSignatureAt > SignatureWindowMs)
            {
                evidence = new Candidate();
                _candidates[candidate] = evidence;
            }

            evidence.Count++;
            evidence.LastSignatureAt = nowMs;

            if (evidence.Count < SignatureThreshold)
                return false;

            // Example: the first candidate appears at 1000 ms and a non-relay tuple reaches 12 at
            // 2000 ms. It is refused and goes on counting, then locks on its first signature
            // packet at or after 3500 ms.
            if (!localRelay && nowMs - _firstCandidateAt < RelayGraceMs)
                return false;

            _locked = candidate;
            _lockedLastSeenAt = nowMs;
            _candidates.Clear();
            fromServer = true;
            justLocked = true;
            return true;
        }
    }

    /// <summary>
    /// An empty payload matches no signature and returns false.
    /// </summary>
    internal static bool ContainsGameSignature(ReadOnlySpan<byte> payload)
    {
        foreach (var signature in Signatures)
        {
            if (payload.IndexOf(signature) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Evidence for one tuple, updated in place on each of its signature packets.
    /// </summary>
    sealed class Candidate
    {
        public int Count { get; set; }
        public long LastSignatureAt { get; set; }
    }

    /// <summary>
    /// Server fields come first, so both directions of a flow map to one key.
    /// </summary>
    sealed record FlowKey(
        string Device,
        string ServerAddress,
        int ServerPort,
        string ClientAddress,
        int ClientPort,
        bool LocalRelay);
}
