namespace AionDPS.Aion2.Protocol;

/// <summary>One measured round trip between a ping request and the server's answer.</summary>
public sealed record PingSample(DateTime At, int Milliseconds);
