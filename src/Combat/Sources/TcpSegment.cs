namespace AionDPS.Combat.Sources;

/// <summary>One TCP payload of the game's connection, in stream order for its direction.</summary>
public sealed class TcpSegment(DateTime timestamp, ReadOnlyMemory<byte> payload, bool fromServer)
{
    public DateTime Timestamp { get; } = timestamp;
    public ReadOnlyMemory<byte> Payload { get; } = payload;
    public bool FromServer { get; } = fromServer;
}
