using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AionDPS.Builds;

namespace AionDPS.Account;

/// <summary>
/// The account calls of the program's web service: sign-up, sign-in (e-mail or Discord), data
/// sync, live shares and official character profiles. Refusals of the service come back as
/// InvalidOperationException with its message; network failures as HttpRequestException.
/// </summary>
public sealed class AccountService
{
    /// <summary>
    /// Must match the entropy used when account.bin was protected, or Unprotect throws
    /// CryptographicException.
    /// </summary>
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("A2 Overlay account session v1");

    internal static readonly string SessionPath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "A2 Overlay", "account.bin");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One signed-in account per Windows user: every instance and the upload client share it.
    /// It is read from account.bin once and written back on each sign-in.
    /// </summary>
    private static AccountSession? _current = LoadSession();

    private readonly string _baseUrl;

    public AccountService(string? baseUrl = null)
    {
        _baseUrl = BuildServices.ServiceBaseUrl(baseUrl);
    }

    /// <summary>The signed-in session; null when signed out or past its expiry.</summary>
    public AccountSession? Session => Current;

    internal static AccountSession? Current => _current is { } session && session.ExpiresAt > DateTime.UtcNow ? session : null;

    public Task<AccountSession> RegisterAsync(string name, string email, string password) =>
        SignInAsync("/api/auth/register", new { DisplayName = name, Email = email, Password = password });

    public Task<AccountSession> LoginAsync(string email, string password) =>
        SignInAsync("/api/auth/login", new { Email = email, Password = password });

    /// <summary>
    /// Asks the service whether the stored session still holds and refreshes its user. A refused
    /// session signs out and returns false; an unreachable service throws HttpRequestException.
    /// </summary>
    public async Task<bool> ValidateSessionAsync()
    {
        if (Current is not { } session) return false;
        using var response = await SendAsync(HttpMethod.Get, _baseUrl + "/api/auth/session", null, default);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            SignOut();
            return false;
        }
        response.EnsureSuccessStatusCode();
        var user = await response.Content.ReadFromJsonAsync<AccountUser>(Json);
        if (user is not null) _current = session with { User = user };
        return true;
    }

    public void SignOut()
    {
        _current = null;
        if (File.Exists(SessionPath)) File.Delete(SessionPath);
    }

    /// <summary>
    /// Opens a Discord authorisation on the service; signed in, the authorisation links Discord to
    /// this account.
    /// </summary>
    public async Task<DiscordAuthorization> StartDiscordAsync() =>
        await CallAsync<DiscordAuthorization>(HttpMethod.Post, _baseUrl + "/api/auth/discord", null)
        ?? throw new InvalidOperationException("O serviço não abriu a autorização do Discord.");

    /// <summary>
    /// Polls the authorisation every two seconds until the user has authorised it in the browser,
    /// then keeps the session it yields. Gives up after five minutes with TimeoutException.
    /// </summary>
    public async Task WaitForDiscordAsync(string state, CancellationToken token = default)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            using (var response = await SendAsync(HttpMethod.Get,
                _baseUrl + "/api/auth/discord/" + Uri.EscapeDataString(state), null, token))
            {
                // 202 means the browser has not authorised yet.
                if (response.StatusCode != HttpStatusCode.Accepted)
                {
                    Store(await ReadAsync<AccountSession>(response, token)
                        ?? throw new InvalidOperationException("O serviço não devolveu a sessão."));
                    return;
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(2), token);
        }
        throw new TimeoutException("A autorização do Discord não foi concluída a tempo.");
    }

    /// <summary>Replaces the service's copy of one kind of data (characters, battles, preferences).</summary>
    public async Task SyncAsync(string kind, object payload)
    {
        await CallAsync<JsonElement>(HttpMethod.Put, _baseUrl + "/api/sync/" + Uri.EscapeDataString(kind), payload);
    }

    /// <summary>Opens a live share of the meter; its frames go to the returned WebSocketUrl.</summary>
    public async Task<LiveShareSession> StartLiveShareAsync()
    {
        return await CallAsync<LiveShareSession>(HttpMethod.Post, _baseUrl + "/api/live-shares", null)
            ?? throw new InvalidOperationException("O serviço não abriu a transmissão.");
    }

    /// <summary>Keeps a live share open; the service ends shares that stop being touched.</summary>
    public Task TouchLiveShareAsync(string token) =>
        CallAsync<JsonElement>(HttpMethod.Post, _baseUrl + "/api/live-shares/" + Uri.EscapeDataString(token) + "/touch", null);

    public Task EndLiveShareAsync(string token) =>
        CallAsync<JsonElement>(HttpMethod.Delete, _baseUrl + "/api/live-shares/" + Uri.EscapeDataString(token), null);

    /// <summary>The publisher's profile of a character, looked up (and cached) by the service.</summary>
    public async Task<OfficialCharacterProfile> GetOfficialCharacterProfileAsync(string server, int serverId, string name) =>
        await CallAsync<OfficialCharacterProfile>(HttpMethod.Get, _baseUrl +
            $"/api/official/character?region={Uri.EscapeDataString(server)}&serverId={serverId}&name={Uri.EscapeDataString(name)}", null)
        ?? throw new InvalidOperationException("O serviço não devolveu o perfil.");

    /// <summary>
    /// Sends JSON to the service with the signed-in session's token, when there is one, and reads
    /// the answer; a refusal throws InvalidOperationException with the service's message.
    /// </summary>
    internal static async Task<T?> CallAsync<T>(HttpMethod method, string url, object? body, CancellationToken token = default)
    {
        using var response = await SendAsync(method, url, body, token);
        return await ReadAsync<T>(response, token);
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, url);
        if (Current is { } session)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return await Http.SendAsync(request, token);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        var text = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorOf(text) ?? $"HTTP {(int)response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    /// <summary>The service answers a refusal as {"error": "..."}.</summary>
    private static string? ErrorOf(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private async Task<AccountSession> SignInAsync(string path, object credentials)
    {
        var session = await CallAsync<AccountSession>(HttpMethod.Post, _baseUrl + path, credentials)
            ?? throw new InvalidOperationException("O serviço não devolveu a sessão.");
        Store(session);
        return session;
    }

    /// <summary>
    /// Keeps the session for this run, then writes it protected for the current Windows user,
    /// in the form DiagnosticUploadClient reads.
    /// </summary>
    private static void Store(AccountSession session)
    {
        _current = session;
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllBytes(SessionPath, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session, Json), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>A missing, unreadable or foreign file is no session.</summary>
    private static AccountSession? LoadSession()
    {
        if (!File.Exists(SessionPath)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AccountSession>(bytes, Json);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>A Discord authorisation opened on the service: the page to open and the state to wait on.</summary>
public sealed record DiscordAuthorization(string AuthorizationUrl, string State);
