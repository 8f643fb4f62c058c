using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2;

/// <summary>
/// Looks characters up on the publisher's character search and info pages, through the same
/// client, hosts and headers as <see cref="Aion2OfficialArtworkClient"/>.
/// </summary>
public static class Aion2HttpApiClient
{
    /// <summary>
    /// The publisher region the next lookup of a game region uses after TryAutoSelectRegionAsync
    /// switched it; that lookup takes it, so each new search starts in its own region again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> SelectedRegions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The character's info page (profile, stat list, boards) with its characterId added at the
    /// top. A name the search does not find on that server gives an object without characterId.
    /// </summary>
    public static async Task<JsonElement?> GetOfficialCharacterInfoAsync(
        string region, int serverId, string name, CancellationToken token)
    {
        var apiRegion = SelectedRegions.TryRemove(region, out var selected) ? selected : region;
        var characterId = await Aion2OfficialArtworkClient.FindCharacterIdAsync(name.Trim(), serverId, apiRegion, token);
        if (characterId is null) return JsonSerializer.SerializeToElement(new JsonObject());
        using var info = await Aion2OfficialArtworkClient.GetJsonAsync(
            $"/api/character/info?lang=en-US&characterId={Uri.EscapeDataString(characterId)}&serverId={serverId}&region={apiRegion}",
            token);
        var result = JsonObject.Create(info.RootElement.Clone()) ?? [];
        result["characterId"] = characterId;
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>
    /// Switches the next lookup of <paramref name="region"/> to the next publisher region not yet
    /// attempted, preferring one that has servers of <paramref name="preferredTier"/>; false when
    /// every region has been tried.
    /// </summary>
    public static Task<bool> TryAutoSelectRegionAsync(string region, string? preferredTier, ISet<string> attemptedRegions)
    {
        var next = Aion2Servers.All.Values
            .Where(server => !attemptedRegions.Contains(server.RegionCode))
            .OrderByDescending(server => server.Tier.ToString() == preferredTier)
            .Select(server => server.RegionCode)
            .FirstOrDefault();
        if (next is null) return Task.FromResult(false);
        attemptedRegions.Add(next);
        SelectedRegions[region] = next;
        return Task.FromResult(true);
    }
}
