using System.Text.Json;

namespace AionDPS.Account;

/// <summary>
/// Estado do heartbeat do launcher.
/// </summary>
public sealed record LauncherHeartbeat(
    bool SyncRequested = false
);

/// <summary>
/// Perfil de personagem consultado na web oficial.
/// </summary>
public sealed record OfficialCharacterProfile(
    JsonElement Info,
    JsonElement Equipment,
    string ShareUrl,
    DateTimeOffset RetrievedAtUtc,
    bool Cached
);

/// <summary>
/// Retorno de criar/entrar em uma sala de compartilhamento ao vivo. Os campos de mídia são opcionais.
/// </summary>
public sealed record LiveShareSession(
    string Token,
    string HostKey,
    string ShareUrl,
    string WebSocketUrl,
    DateTimeOffset ExpiresAt,
    string Transport = "p2p",
    string? MediaServerUrl = null,
    string? ParticipantToken = null
);
