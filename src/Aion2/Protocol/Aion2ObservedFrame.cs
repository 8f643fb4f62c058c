namespace AionDPS.Aion2.Protocol;

/// <summary>Structurally validated Aion 2 logical packet.</summary>
public sealed record Aion2ObservedFrame(
    DateTime Timestamp,
    int Opcode,
    OpcodeFamily Family,
    byte[] Data,
    bool Nested);
