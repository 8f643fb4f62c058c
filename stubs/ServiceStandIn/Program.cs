// STAND-IN, not the program's web service: a small HTTP server on 127.0.0.1 that answers every
// route the program calls (AccountService, UploadClient, DiagnosticUploadClient, BuildServices),
// keeping everything in memory until it stops.
//   accounts     register and sign in with the password checked; the session token is checked
//                on the calls that need one
//   Discord      stands in for the sign-in service too: the authorisation URL is a page of this
//                server, and opening it marks that state authorised
//   uploads      fights and profiles are stored and get a share page under this server
//   live shares  created, touched and ended; the share's WebSocket keeps the last frame it
//                receives, and the share's page shows it
//   sync         each kind of data is stored per account
//   official     character profiles come from a JSON file (standing in for the publisher); their
//                public link is on the service's profiles host, as the service gives it
//   builds       listed and read from a JSON file
// "/" is a plain home page for the dashboard's home view.
//
// Usage: ServiceStandIn <port> [characters.json] [builds.json] (the files beside it by default).
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("uso: ServiceStandIn <porta> [characters.json] [builds.json]");
            return 2;
        }
        await using var app = await StartAsync(port,
            args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "characters.json"),
            args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "builds.json"));
        Console.WriteLine($"Serviço (stand-in) em {app.Urls.First()}; Ctrl+C encerra.");
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Starts the service on 127.0.0.1:<paramref name="port"/> (0 picks a free port); app.Urls holds its address.</summary>
    public static async Task<WebApplication> StartAsync(int port, string charactersPath, string buildsPath)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        new Service(charactersPath, buildsPath).Map(app);
        await app.StartAsync();
        return app;
    }
}

internal sealed class Service(string charactersPath, string buildsPath)
{
    private const int BuildsPerPage = 20;
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan ShareLifetime = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, (User User, DateTime ExpiresAt)> _sessions = [];
    private readonly Dictionary<string, Authorization> _discord = [];
    private readonly Dictionary<string, Upload> _uploads = [];
    private readonly Dictionary<(User, string), JsonNode?> _synced = [];
    private readonly Dictionary<User, int> _diagnostics = [];
    private readonly Dictionary<string, Share> _shares = [];
    private readonly Dictionary<string, DateTime> _retrieved = [];
    private readonly JsonArray _characters = (JsonArray)JsonNode.Parse(File.ReadAllText(charactersPath))!;
    private readonly JsonArray _builds = (JsonArray)JsonNode.Parse(File.ReadAllText(buildsPath))!;

    private sealed class User
    {
        public string DisplayName = "";
        public string? Email;
        public byte[] Salt = [];
        public byte[] Hash = [];
        public bool DiscordLinked;
    }

    private sealed record Authorization(User? Linking)
    {
        public User? Authorised { get; set; }
    }

    private sealed record Upload(string Kind, string Visibility, JsonObject Body);

    private sealed class Share(User owner, string hostKey)
    {
        public User Owner { get; } = owner;
        public string HostKey { get; } = hostKey;
        public DateTime ExpiresAt { get; set; } = DateTime.UtcNow + ShareLifetime;
        public string? LastFrame { get; set; }
        public DateTime LastFrameAt { get; set; }
    }

    /// <summary>Handlers that take only the HttpContext are cast to Delegate so their IResult is written.</summary>
    public void Map(WebApplication app)
    {
        app.MapGet("/", Home);
        app.MapPost("/api/auth/register", (Delegate)Register);
        app.MapPost("/api/auth/login", (Delegate)Login);
        app.MapGet("/api/auth/session", (HttpContext c) => Authenticate(c, true, out var user) ?? Results.Json(View(user!)));
        app.MapPost("/api/auth/discord", StartDiscord);
        app.MapGet("/discord/autorizar", AuthorizeDiscord);
        app.MapGet("/api/auth/discord/{state}", DiscordStatus);
        app.MapPut("/api/sync/{kind}", Sync);
        app.MapPost("/api/diagnostics", (Delegate)Diagnostics);
        app.MapPost("/api/encounters", (Delegate)((HttpContext c) => Store(c, "combate")));
        app.MapPost("/api/profiles", (Delegate)((HttpContext c) => Store(c, "perfis")));
        app.MapGet("/combate/{id}", (string id) => UploadPage(id, "combate"));
        app.MapGet("/perfis/{id}", (string id) => UploadPage(id, "perfis"));
        app.MapPost("/api/live-shares", StartShare);
        app.MapPost("/api/live-shares/{token}/touch", (HttpContext c, string token) => OwnShare(c, token, end: false));
        app.MapDelete("/api/live-shares/{token}", (HttpContext c, string token) => OwnShare(c, token, end: true));
        app.Map("/api/live-shares/{token}/ws", ReceiveFrames);
        app.MapGet("/ao-vivo/{token}", SharePage);
        app.MapGet("/api/official/character", OfficialCharacter);
        app.MapGet("/api/builds", ListBuilds);
        app.MapGet("/api/builds/{id}", ReadBuild);
    }

    // ── accounts ────────────────────────────────────────────────────────────────────────────

    private async Task<IResult> Register(HttpContext c)
    {
        var body = await BodyAsync(c);
        string name = Text(body, "displayName").Trim(), email = Text(body, "email").Trim(), password = Text(body, "password");
        if (name.Length < 2 || !email.Contains('@') || password.Length < 8)
            return Error(400, "Confira o nome, o e-mail e a senha de pelo menos 8 caracteres.");
        lock (_gate)
        {
            if (_users.Any(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "Este e-mail já está cadastrado.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var created = new User { DisplayName = name, Email = email, Salt = salt, Hash = HashPassword(password, salt) };
            _users.Add(created);
            return NewSession(created);
        }
    }

    private async Task<IResult> Login(HttpContext c)
    {
        var body = await BodyAsync(c);
        string email = Text(body, "email").Trim(), password = Text(body, "password");
        lock (_gate)
        {
            var user = _users.FirstOrDefault(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase));
            return user is not null && CryptographicOperations.FixedTimeEquals(HashPassword(password, user.Salt), user.Hash)
                ? NewSession(user)
                : Error(401, "E-mail ou senha incorretos.");
        }
    }

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Called under the gate.</summary>
    private IResult NewSession(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTime.UtcNow + SessionLifetime;
        _sessions[token] = (user, expiresAt);
        return Results.Json(new { accessToken = token, expiresAt, user = View(user) });
    }

    private static object View(User user) =>
        new { displayName = user.DisplayName, email = user.Email, discordLinked = user.DiscordLinked, discordAvatarUrl = (string?)null };

    /// <summary>
    /// The caller's account from its bearer token. Returns the refusal to answer: a token that is
    /// unknown or expired is always refused, a missing one only where <paramref name="required"/>.
    /// </summary>
    private IResult? Authenticate(HttpContext c, bool required, out User? user)
    {
        user = null;
        var header = c.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return required ? Error(401, "Entre na sua conta para continuar.") : null;
        lock (_gate)
        {
            if (_sessions.TryGetValue(header["Bearer ".Length..], out var session) && session.ExpiresAt > DateTime.UtcNow)
                user = session.User;
        }
        return user is null ? Error(401, "Sessão inválida ou expirada. Entre novamente.") : null;
    }

    private IResult StartDiscord(HttpContext c)
    {
        if (Authenticate(c, false, out var linking) is { } refusal) return refusal;
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_gate) _discord[state] = new Authorization(linking);
        return Results.Json(new { authorizationUrl = $"{Base(c)}/discord/autorizar?state={state}", state });
    }

    /// <summary>The page the browser opens: opening it authorises the state.</summary>
    private IResult AuthorizeDiscord(string? state)
    {
        lock (_gate)
        {
            if (state is null || !_discord.TryGetValue(state, out var authorization))
                return Page("Discord", "<p>Autorização desconhecida ou já concluída.</p>", 404);
            var user = authorization.Linking;
            if (user is null)
            {
                user = new User { DisplayName = "Usuário do Discord" };
                _users.Add(user);
            }
            user.DiscordLinked = true;
            authorization.Authorised = user;
        }
        return Page("Discord", "<p>Discord autorizado. Você já pode voltar ao A2 Overlay.</p>");
    }

    private IResult DiscordStatus(string state)
    {
        lock (_gate)
        {
            if (!_discord.TryGetValue(state, out var authorization))
                return Error(404, "Autorização do Discord desconhecida.");
            if (authorization.Authorised is not { } user)
                return Results.Json(new { status = "pending" }, statusCode: 202);
            _discord.Remove(state);
            return NewSession(user);
        }
    }

    private async Task<IResult> Sync(HttpContext c, string kind)
    {
        if (Authenticate(c, true, out var user) is { } refusal) return refusal;
        var body = await BodyAsync(c);
        if (body is null) return Error(400, "Os dados enviados não são JSON.");
        lock (_gate) _synced[(user!, kind)] = body;
        return Results.NoContent();
    }

    private async Task<IResult> Diagnostics(HttpContext c)
    {
        if (Authenticate(c, true, out var user) is { } refusal) return refusal;
        var bundle = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["bundle"] : null;
        if (bundle is null) return Error(400, "Envie o pacote de diagnóstico no campo bundle.");
        using var bytes = new MemoryStream();
        await bundle.CopyToAsync(bytes);
        // A zip file starts with the local header signature PK\3\4.
        if (!bytes.ToArray().AsSpan().StartsWith("PK\u0003\u0004"u8))
            return Error(400, "O pacote de diagnóstico não é um arquivo zip.");
        lock (_gate) _diagnostics[user!] = (int)bytes.Length;
        return Results.Json(new { received = bytes.Length });
    }

    // ── uploads ─────────────────────────────────────────────────────────────────────────────

    private async Task<IResult> Store(HttpContext c, string kind)
    {
        if (Authenticate(c, false, out _) is { } refusal) return refusal;
        var visibility = kind == "combate" ? c.Request.Query["visibility"].ToString() : "public";
        if (visibility is not ("public" or "private"))
            return Error(400, "A visibilidade deve ser public ou private.");
        if (await BodyAsync(c) is not JsonObject body || body["participants"] is not JsonArray { Count: > 0 })
            return Error(400, "O envio não tem participantes.");
        if (kind == "combate" && Text(body, "targetName").Length == 0)
            return Error(400, "O combate não tem alvo.");
        if (kind == "perfis" && Text(body, "serverFingerprint").Length == 0)
            return Error(400, "Os perfis não têm servidor.");
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        lock (_gate) _uploads[id] = new Upload(kind, visibility, body);
        return Results.Json(new { id, shareUrl = $"{Base(c)}/{kind}/{id}" });
    }

    private IResult UploadPage(string id, string kind)
    {
        Upload? upload;
        lock (_gate) upload = _uploads.GetValueOrDefault(id);
        if (upload is null || upload.Kind != kind) return Page("Envio", "<p>Envio não encontrado.</p>", 404);
        var rows = upload.Body["participants"]!.AsArray().OfType<JsonObject>();
        if (kind == "perfis")
        {
            return Page("Perfis de " + Text(upload.Body, "displayName"), Table(["Personagem", "Classe", "Nível de item", "Pontuação"],
                rows.Select(p => new[] { Text(p, "name"), Text(p, "className"), Text(p, "itemLevel"), Text(p, "gearScore") })));
        }
        var seconds = Math.Max(((DateTime)upload.Body["endedAt"]! - (DateTime)upload.Body["startedAt"]!).TotalSeconds, 0);
        var head = $"<p>{Html(Text(upload.Body, "serverDisplayName") is { Length: > 0 } server ? server : Text(upload.Body, "serverName"))}" +
            $" · {seconds:0} s · {(upload.Visibility == "public" ? "público" : "privado")}</p>";
        return Page(Text(upload.Body, "targetName"), head + Table(["Jogador", "Classe", "Dano", "DPS", "Cura"],
            rows.OrderByDescending(p => (long?)p["totalDamage"] ?? 0).Select(p => new[]
            {
                Text(p, "name"), Text(p, "className"), Text(p, "totalDamage"), $"{(double?)p["dps"] ?? 0:0}", Text(p, "healing")
            })));
    }

    // ── live shares ─────────────────────────────────────────────────────────────────────────

    private IResult StartShare(HttpContext c)
    {
        if (Authenticate(c, true, out var user) is { } refusal) return refusal;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var share = new Share(user!, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        lock (_gate) _shares[token] = share;
        return Results.Json(new
        {
            token,
            hostKey = share.HostKey,
            shareUrl = $"{Base(c)}/ao-vivo/{token}",
            webSocketUrl = $"ws://{c.Request.Host}/api/live-shares/{token}/ws?hostKey={share.HostKey}",
            expiresAt = new DateTimeOffset(share.ExpiresAt),
            transport = "websocket"
        });
    }

    /// <summary>Touches or ends one of the caller's shares; a share left untouched past its expiry is gone.</summary>
    private IResult OwnShare(HttpContext c, string token, bool end)
    {
        if (Authenticate(c, true, out var user) is { } refusal) return refusal;
        lock (_gate)
        {
            if (!_shares.TryGetValue(token, out var share) || share.Owner != user || share.ExpiresAt <= DateTime.UtcNow)
            {
                _shares.Remove(token);
                return Error(404, "A transmissão não existe mais.");
            }
            if (end)
            {
                _shares.Remove(token);
                return Results.NoContent();
            }
            share.ExpiresAt = DateTime.UtcNow + ShareLifetime;
            return Results.Json(new { expiresAt = new DateTimeOffset(share.ExpiresAt) });
        }
    }

    /// <summary>The host's WebSocket: every text message it sends becomes the share's last frame.</summary>
    private async Task ReceiveFrames(HttpContext c, string token)
    {
        Share? share;
        lock (_gate) share = _shares.GetValueOrDefault(token);
        if (!c.WebSockets.IsWebSocketRequest || share is null || c.Request.Query["hostKey"] != share.HostKey)
        {
            c.Response.StatusCode = share is null ? 404 : 400;
            return;
        }
        using var socket = await c.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, c.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            message.Write(buffer, 0, received.Count);
            if (message.Length > 1024 * 1024)
            {
                await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "quadro grande demais", CancellationToken.None);
                break;
            }
            if (!received.EndOfMessage) continue;
            if (received.MessageType == WebSocketMessageType.Text)
            {
                lock (_gate)
                {
                    share.LastFrame = Encoding.UTF8.GetString(message.ToArray());
                    share.LastFrameAt = DateTime.UtcNow;
                }
            }
            message.SetLength(0);
        }
    }

    private IResult SharePage(string token)
    {
        string? frame;
        DateTime at;
        lock (_gate)
        {
            if (!_shares.TryGetValue(token, out var share) || share.ExpiresAt <= DateTime.UtcNow)
                return Page("Transmissão", "<p>Transmissão encerrada.</p>", 404);
            (frame, at) = (share.LastFrame, share.LastFrameAt);
        }
        var shown = frame is null ? "Aguardando o primeiro quadro…" : Pretty(frame);
        var when = frame is null ? "" : $"<p>Recebido às {at:HH:mm:ss} UTC</p>";
        return Page("Transmissão ao vivo", when + $"<pre>{Html(shown)}</pre>", refreshSeconds: 2);
    }

    // ── publisher and builds ────────────────────────────────────────────────────────────────

    private JsonObject? FindCharacter(string region, int serverId, string name) => _characters.OfType<JsonObject>()
        .FirstOrDefault(entry => string.Equals(Text(entry, "region"), region, StringComparison.OrdinalIgnoreCase)
            && (int?)entry["serverId"] == serverId
            && string.Equals(Text(entry, "name"), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A profile asked again within ten minutes is answered as cached, with its first retrieval time.</summary>
    private IResult OfficialCharacter(HttpContext c, string? region, int? serverId, string? name)
    {
        if (Authenticate(c, false, out _) is { } refusal) return refusal;
        if (region is null || serverId is null || name is null || FindCharacter(region, serverId.Value, name) is not { } entry)
            return Error(404, "Personagem não encontrado no site oficial.");
        var key = $"{region}:{serverId}:{name.Trim()}".ToLowerInvariant();
        bool cached;
        DateTime retrievedAt;
        lock (_gate)
        {
            cached = _retrieved.TryGetValue(key, out retrievedAt) && DateTime.UtcNow - retrievedAt < TimeSpan.FromMinutes(10);
            if (!cached) _retrieved[key] = retrievedAt = DateTime.UtcNow;
        }
        return Results.Json(new
        {
            info = entry["info"],
            equipment = entry["equipment"],
            // The service's profile links live on the profiles host, not on this server.
            shareUrl = $"https://profiles.example/personagem/{Uri.EscapeDataString(region)}/{serverId}/{Uri.EscapeDataString(Text(entry, "name"))}",
            retrievedAtUtc = new DateTimeOffset(retrievedAt),
            cached
        });
    }

    private IResult ListBuilds(string? @class, string? region, string? tag, string? q, int? page)
    {
        var matches = _builds.OfType<JsonObject>().Where(build =>
            (string.IsNullOrEmpty(@class) || string.Equals(Text(build, "cls"), @class, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(region) || string.Equals(Text(build, "region"), region, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(tag) || build["tags"] is JsonArray tags && tags.Any(t => string.Equals((string?)t, tag, StringComparison.OrdinalIgnoreCase)))
            && (string.IsNullOrEmpty(q) || (Text(build, "name") + " " + Text(build, "author")).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var number = Math.Max(page ?? 1, 1);
        var items = matches.Skip((number - 1) * BuildsPerPage).Take(BuildsPerPage).Select(build => new
        {
            id = Text(build, "id"), name = Text(build, "name"), cls = Text(build, "cls"), region = Text(build, "region"),
            tags = build["tags"]?.DeepClone(), author = Text(build, "author"),
            likes = (int?)build["likes"] ?? 0, updated = (long?)build["updated"] ?? 0
        });
        return Results.Json(new
        {
            total = matches.Count,
            page = number,
            pageCount = (matches.Count + BuildsPerPage - 1) / BuildsPerPage,
            items,
            source = "stand-in",
            retrievedAt = DateTimeOffset.UtcNow,
            cached = false,
            warning = (string?)null
        });
    }

    private IResult ReadBuild(string id)
    {
        if (_builds.OfType<JsonObject>().FirstOrDefault(build => Text(build, "id") == id) is not { } found)
            return Error(404, "Build não encontrada.");
        var detail = found.DeepClone().AsObject();
        detail["retrievedAt"] = DateTimeOffset.UtcNow;
        detail["cached"] = false;
        return Results.Json(detail);
    }

    // ── pages and helpers ───────────────────────────────────────────────────────────────────

    private IResult Home(string? theme)
    {
        int accounts, uploads, shares;
        lock (_gate) (accounts, uploads, shares) = (_users.Count, _uploads.Count, _shares.Count);
        var body = "<p>Serviço local do A2 Overlay (stand-in).</p>" +
            $"<p>{accounts} conta(s) · {uploads} envio(s) · {shares} transmissão(ões) ativa(s)</p>" +
            "<ul><li><a href=\"a2overlay://live\">Medidor ao vivo</a></li>" +
            "<li><a href=\"a2overlay://history\">Histórico de combates</a></li>" +
            "<li><a href=\"a2overlay://timer\">Cronômetros</a></li></ul>";
        return Page("Início", body, dark: theme == "dark");
    }

    private static IResult Page(string title, string body, int status = 200, bool dark = false, int refreshSeconds = 0)
    {
        var colours = dark ? "background:#15171c;color:#e8e8ea" : "background:#fff;color:#222";
        var refresh = refreshSeconds > 0 ? $"<meta http-equiv=\"refresh\" content=\"{refreshSeconds}\">" : "";
        return Results.Content($"<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">{refresh}" +
            $"<title>{Html(title)}</title></head><body style=\"font-family:sans-serif;{colours}\">" +
            $"<h1>{Html(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);
    }

    private static string Table(string[] headings, IEnumerable<string[]> rows) =>
        "<table><tr>" + string.Concat(headings.Select(h => $"<th>{Html(h)}</th>")) + "</tr>" +
        string.Concat(rows.Select(row => "<tr>" + string.Concat(row.Select(cell => $"<td>{Html(cell)}</td>")) + "</tr>")) +
        "</table>";

    private static string Pretty(string frame)
    {
        try { return JsonNode.Parse(frame)?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? frame; }
        catch (JsonException) { return frame; }
    }

    private static async Task<JsonNode?> BodyAsync(HttpContext c)
    {
        try { return await JsonNode.ParseAsync(c.Request.Body); }
        catch (JsonException) { return null; }
    }

    /// <summary>A member as text whatever its JSON kind; empty when missing.</summary>
    private static string Text(JsonNode? node, string name) => node?[name] switch
    {
        null => "",
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        var other => other.ToJsonString()
    };

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
