namespace AionDPS.Aion2.Protocol;

/// <summary>One game server: its id, display name, official API region code and tier.</summary>
public sealed record Aion2ServerInfo(int Id, string Name, string RegionCode, int Tier);

/// <summary>
/// Server table by id. Unknown ids have no region and read as "Servidor &lt;id&gt;".
/// </summary>
public static class Aion2Servers
{
    internal static readonly IReadOnlyDictionary<int, Aion2ServerInfo> All = new Aion2ServerInfo[]
    {
        new(1001, "Atreia", "na", 1),
        new(1002, "Elysea", "na", 1),
        new(1003, "Asmodae", "na", 2),
        new(2001, "Reshanta", "eu", 1),
        new(2002, "Balaurea", "eu", 2),
    }.ToDictionary(server => server.Id);

    public static Aion2ServerInfo? Of(int serverId) => All.GetValueOrDefault(serverId);

    public static string NameOf(int serverId) => Of(serverId)?.Name ?? $"Servidor {serverId}";

    public static string? RegionCodeOf(int serverId) => Of(serverId)?.RegionCode;

    /// <summary>Ids of the servers in <paramref name="region"/>, compared case-insensitively, in id order.</summary>
    public static IEnumerable<int> ServerIdsForRegion(string region) => All.Values
        .Where(server => string.Equals(server.RegionCode, region, StringComparison.OrdinalIgnoreCase))
        .Select(server => server.Id)
        .Order();
}
