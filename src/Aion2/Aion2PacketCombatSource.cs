using System.Buffers.Binary;
using System.Net;
using System.Text.Json;
using AionDPS.Aion2.Capture;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat.Sources;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace AionDPS.Aion2;

/// <summary>
/// The live capture: finds the game's TCP flow on the capture devices, puts each direction's
/// segments in order, splits the server's stream into frames (opening compressed ones) and hands
/// them to the combat decoder, the frame listeners and the raw-packet log.
/// </summary>
public sealed class Aion2PacketCombatSource : ICombatSource
{
    /// <summary>Segments held past a gap before the gap is given up as lost by the capture.</summary>
    private const int MaxSegmentsAhead = 64;

    private readonly Aion2Protocol _protocol;
    private readonly string? _adapterId;
    private readonly string? _characterName;
    private readonly string _characterStorePath;
    private readonly string? _packetLogPath;
    private readonly int _compressedOpcode;
    private readonly Aion2EntityDirectory _entities;
    private readonly Aion2CombatDecoder _decoder;
    private readonly AdaptiveGameFlowDetector _flows = new();
    private readonly Aion2TcpConnectionLocator? _locator = OperatingSystem.IsWindows() ? new() : null;
    private readonly Aion2PingTracker _ping = new();
    private readonly List<LibPcapLiveDevice> _devices = [];
    private readonly object _gate = new();
    private Direction _fromServer = new(true);
    private Direction _fromClient = new(false);

    public Aion2PacketCombatSource(Aion2Protocol protocol, string? adapterId, string? characterName,
        string characterStorePath, string? packetLogPath)
    {
        _protocol = protocol;
        _adapterId = adapterId;
        _characterName = characterName;
        _characterStorePath = characterStorePath;
        _packetLogPath = packetLogPath;
        _compressedOpcode = protocol.OpcodeOf("Compressed");
        _entities = new Aion2EntityDirectory(characterName);
        // The stored character stands in until the game confirms one, unless another name is configured.
        if (Aion2CharacterStore.Load(_characterStorePath) is { } saved
            && (string.IsNullOrWhiteSpace(_characterName) || saved.Name == _characterName))
            _entities.RestoreCharacter(saved);
        // Every confirmation, and every change of its gear, skills or boards, is stored and its name reported.
        _entities.CharacterChanged += character =>
        {
            Aion2CharacterStore.Save(_characterStorePath, _entities);
            LocalNameLearned?.Invoke(character.Name);
        };
        _decoder = new Aion2CombatDecoder(_entities, protocol);
    }

    public IEntityDirectory Entities => _entities;

    public int? CurrentPingMs => _ping.CurrentPingMs;

    /// <summary>The locked server endpoint, e.g. "203.0.113.5:7777"; null until the flow locks.</summary>
    public string? ServerFingerprint { get; private set; }

    public event Action<SourceStatus>? StatusChanged;

    /// <summary>Raised on the capture thread for every frame, nested ones included.</summary>
    public event Action<Aion2ObservedFrame>? FrameObserved;

    /// <summary>Raised on the capture thread when the local character's name is read.</summary>
    public event Action<string>? LocalNameLearned;

    public void Start()
    {
        try
        {
            foreach (var device in CaptureAdapters.Select(_adapterId))
            {
                try
                {
                    device.OnPacketArrival += OnPacketArrival;
                    device.Open(DeviceModes.None, 100);
                    device.Filter = "tcp";
                    device.StartCapture();
                    _devices.Add(device);
                }
                catch (PcapException)
                {
                    // A device that is down or refuses to open is left out; the others still capture.
                    device.Close();
                }
            }
        }
        catch (Exception exception) when (exception is PcapException or DllNotFoundException or IOException
                                              or UnauthorizedAccessException or TypeInitializationException)
        {
            Report(SourceState.Error, $"Falha ao iniciar a captura: {exception.Message}");
            return;
        }

        Report(_devices.Count == 0 ? SourceState.Error : SourceState.Waiting, _devices.Count == 0
            ? "Nenhum adaptador de captura disponível. Verifique o Npcap e o adaptador escolhido."
            : "Aguardando o tráfego do jogo...");
    }

    public CombatBatch Poll(bool paused = false, bool retainHistory = true)
    {
        CombatBatch batch;
        lock (_decoder)
            batch = _decoder.Drain();
        return paused ? CombatBatch.Empty : batch;
    }

    public void Dispose()
    {
        foreach (var device in _devices)
        {
            device.OnPacketArrival -= OnPacketArrival;
            device.StopCapture();
            device.Close();
        }
        _devices.Clear();
    }

    private void OnPacketArrival(object sender, PacketCapture capture)
    {
        var raw = capture.GetPacket();
        if (Packet.ParsePacket(raw.LinkLayerType, raw.Data).Extract<TcpPacket>() is not { ParentPacket: IPPacket ip } tcp)
            return;
        OnTcpPacket(((ICaptureDevice)sender).Name, ip.SourceAddress, tcp.SourcePort, ip.DestinationAddress,
            tcp.DestinationPort, tcp.SequenceNumber, tcp.PayloadData, raw.Timeval.Date);
    }

    /// <summary>One captured TCP packet: the flow is classified, then its payload joins its direction's stream.</summary>
    internal void OnTcpPacket(string device, IPAddress source, int sourcePort, IPAddress destination,
        int destinationPort, uint sequence, byte[]? payload, DateTime timestamp)
    {
        if (payload is not { Length: > 0 }) return;
        var nowMs = new DateTimeOffset(timestamp).ToUnixTimeMilliseconds();
        // Traffic to or from this machine's own address goes through a local relay (VPN or booster).
        var localRelay = IPAddress.IsLoopback(source) || IPAddress.IsLoopback(destination);
        string sourceText = source.ToString(), destinationText = destination.ToString();
        lock (_gate)
        {
            // Where Windows names the game's own connections, that knowledge locks the flow at once.
            var locked = !_flows.HasLockedFlow
                && _locator?.TryClassify(sourceText, sourcePort, destinationText, destinationPort, nowMs, out var known) == true
                && _flows.LockKnown(device, localRelay, sourceText, sourcePort, destinationText, destinationPort, known, nowMs);
            if (!_flows.TryClassify(device, localRelay, sourceText, sourcePort, destinationText, destinationPort,
                    payload, nowMs, out var fromServer, out var justLocked))
                return;
            if (locked || justLocked)
            {
                _fromServer = new Direction(true);
                _fromClient = new Direction(false);
                ServerFingerprint = fromServer ? $"{sourceText}:{sourcePort}" : $"{destinationText}:{destinationPort}";
                Report(SourceState.Connected, $"Conectado ao servidor do jogo ({ServerFingerprint}).");
            }
            OnSegment(fromServer ? _fromServer : _fromClient, sequence, payload, timestamp);
        }
    }

    private void OnSegment(Direction direction, uint sequence, byte[] payload, DateTime timestamp)
    {
        direction.Next ??= sequence;
        var offset = (int)(sequence - direction.Next.Value);
        if (offset > 0)
        {
            direction.Ahead[sequence] = (payload, timestamp);
            if (direction.Ahead.Count <= MaxSegmentsAhead) return;
            // The gap never filled: continue from the first held segment, with the framing restarted.
            direction.Next = direction.Ahead.Keys.MinBy(key => (int)(key - direction.Next.Value));
            direction.Buffer = [];
        }
        // A retransmission repeats bytes already taken; only what lies past them is new.
        else if (-offset < payload.Length)
            Deliver(direction, payload[-offset..], timestamp);

        while (direction.Ahead.Remove(direction.Next.Value, out var next))
            Deliver(direction, next.Payload, next.Timestamp);
    }

    private void Deliver(Direction direction, byte[] bytes, DateTime timestamp)
    {
        direction.Next += (uint)bytes.Length;
        _ping.OnSegment(new TcpSegment(timestamp, bytes, direction.FromServer));
        if (!direction.FromServer) return;
        direction.Buffer = [.. direction.Buffer, .. bytes];
        var consumed = ReadFrames(direction.Buffer, timestamp, nested: false);
        // Bytes that cannot start a frame are dropped; the next segment starts afresh.
        direction.Buffer = consumed < 0 ? [] : direction.Buffer[consumed..];
    }

    /// <summary>Raises the whole frames at the start of the bytes; returns the bytes used, or -1 at bytes that are no frame.</summary>
    private int ReadFrames(ReadOnlySpan<byte> bytes, DateTime timestamp, bool nested)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            var length = _protocol.FrameLength(bytes[offset..], out var headerLength);
            if (length < 0) return -1;
            if (length == 0) break;
            OnFrame(bytes.Slice(offset + headerLength, length - headerLength), timestamp, nested);
            offset += length;
        }
        return offset;
    }

    private void OnFrame(ReadOnlySpan<byte> data, DateTime timestamp, bool nested)
    {
        var opcode = _protocol.OpcodeIn(data);
        // A compressed frame's body is the int32 little-endian size of its content, then the LZ4
        // block; the content is more frames, which are raised in its place.
        var body = data[(_protocol.Layout.OpcodeOffset + _protocol.Layout.OpcodeSize)..];
        if (opcode == _compressedOpcode && body.Length > 4
            && Aion2Lz4.TryDecompress(body[4..], BinaryPrimitives.ReadInt32LittleEndian(body), out var content))
        {
            ReadFrames(content, timestamp, nested: true);
            return;
        }

        var frame = new Aion2ObservedFrame(timestamp, opcode, _protocol.FamilyOf(opcode), data.ToArray(), nested);
        lock (_decoder)
            _decoder.Accept(frame);
        if (_packetLogPath is not null)
            WritePacketLine(JsonSerializer.Serialize(new ContentResearchSession.FrameLine(
                frame.Timestamp.ToUniversalTime(), opcode, $"0x{opcode:X4}", frame.Family.ToString(), frame.Data.Length,
                nested, Convert.ToBase64String(frame.Data))));
        FrameObserved?.Invoke(frame);
    }

    /// <summary>
    /// Appends one line and closes the file, as debug.log is written, so the diagnostic bundle can
    /// read the log while the capture runs.
    /// </summary>
    private void WritePacketLine(string line)
    {
        try
        {
            lock (_gate)
                File.AppendAllText(_packetLogPath!, line + Environment.NewLine);
        }
        catch (IOException)
        {
            // The bundle holds the file for a moment while it copies it; that frame's line is skipped.
        }
    }

    private void Report(SourceState state, string message) => StatusChanged?.Invoke(new SourceStatus(state, message));

    /// <summary>One direction of the flow: the next sequence number expected and what waits on it.</summary>
    private sealed class Direction(bool fromServer)
    {
        public bool FromServer { get; } = fromServer;
        public uint? Next { get; set; }
        public Dictionary<uint, (byte[] Payload, DateTime Timestamp)> Ahead { get; } = new();
        public byte[] Buffer { get; set; } = [];
    }
}
