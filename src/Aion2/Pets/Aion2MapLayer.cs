/*
 * Immutable records holding one region's map layer JSON with its load time, and raw asset bytes
 * with their content type.
 */
using System.Text.Json;

namespace AionDPS.Aion2.Pets;

public sealed record Aion2MapLayer(
    string RegionKey,
    JsonElement Categories,
    JsonElement Templates,
    JsonElement Points,
    DateTime LoadedAtUtc);

public sealed record Aion2MapAsset(byte[] Bytes, string ContentType);
