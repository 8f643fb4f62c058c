/*
 * Immutable record describing a map region's size, zoom, tiling and area JSON.
 */
using System.Text.Json;

namespace AionDPS.Aion2.Pets;

public sealed record Aion2MapRegion(
    string Key,
    string Name,
    string Race,
    int Width,
    int Height,
    int MaxZoom,
    int TileSize,
    string TileSet,
    JsonElement Areas);
