/*
 * Maps game map ids to rectangles of world coordinates and scales world positions into pixel
 * positions on a map image. Find looks a region up by map id, and TryProject takes that region
 * plus the size of the image being drawn. The region table is built once and never changes; the
 * two methods keep no state of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDPS.Aion2.Pets;

public sealed record PetMapRegion(
    string Key,
    string Name,
    string Faction,
    double OriginX,
    double OriginY,
    double ExtentX,
    double ExtentY,
    IReadOnlyList<uint> MapIds,
    int MapWidth,
    int MapHeight,
    string TileSet,
    int NativeGrid = 0,
    int MaxZoom = 3);

public static class PetMapCatalog
{
    public static IReadOnlyList<PetMapRegion> All { get; } =
    [
        new("verteron", "Verteron", "Elyos", -4096, -4096, 8192, 8192,
            [902, 1010], 16384, 16384, "World_L_A", 8),
        new("altgard", "Altgard", "Asmodian", -4096, -4096, 8192, 8192,
            [901, 1110], 16384, 16384, "World_D_A", 8),
        new("poeta", "Poeta", "Elyos", -2048, -2048, 4096, 4096,
            [1000], 8192, 8192, "World_L_Starter", 4),
        new("ishalgen", "Ishalgen", "Asmodian", -3310.411, -2590.115, 5120, 5120,
            [1100], 10240, 10240, "World_D_Starter", 5),
        new("eltnen", "Eltnen", "Elyos", -4096, -4096, 8192, 8192,
            [904, 1011], 16384, 16384, "World_L_B", 8),
        new("morheim", "Morheim", "Asmodian", -4096, -4096, 8192, 8192,
            [905, 1111], 16384, 16384, "World_D_B", 8),
        new("reshanta", "Reshanta Inferior", "Todos", -2048, -2048, 4096, 4096,
            [20], 8192, 8192, "Abyss_Reshanta_A"),
        new("reshanta-mid", "Reshanta Intermediária", "Todos", -1024, -1024, 2048, 2048,
            [22], 4096, 4096, "Abyss_Reshanta_C"),
        new("reshanta-top", "Reshanta Superior", "Todos", -1024, -1024, 2048, 2048,
            [23], 4096, 4096, "Abyss_Reshanta_D")
    ];

    public static PetMapRegion? Find(uint? mapId)
    {
        if (mapId is null)
            return null;
        // A null id returns null before this line is reached. Every id in the table appears in
        // only one region, so the order of the table does not change which region is found.
        return All.FirstOrDefault(region => region.MapIds.Contains(mapId.Value));
    }

    public static bool TryProject(
        PetMapRegion region,
        int mapWidth,
        int mapHeight,
        double worldX,
        double worldY,
        out double mapX,
        out double mapY)
    {
        mapX = 0;
        mapY = 0;
        // This rejects NaN or infinite positions and a zero or negative extent or image size, so
        // the divisions below cannot blow up. In those cases both outputs stay 0.
        if (!double.IsFinite(worldX) || !double.IsFinite(worldY) ||
            region.ExtentX <= 0 || region.ExtentY <= 0 || mapWidth <= 0 || mapHeight <= 0)
            return false;

        // For example, in Poeta (origin -2048, extent 4096) on an 8192-pixel image, worldX 0 gives
        // (0 + 2048) / 4096 * 8192 = 4096, the centre.
        mapX = (worldX - region.OriginX) / region.ExtentX * mapWidth;
        mapY = (worldY - region.OriginY) / region.ExtentY * mapHeight;
        // Points on the edge count as inside. Points outside still get their projected values
        // written to the outputs, but the method returns false.
        return mapX >= 0 && mapX <= mapWidth && mapY >= 0 && mapY <= mapHeight;
    }
}
