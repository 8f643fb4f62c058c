/*
 * Uploads a diagnostic bundle to the service set in assets/app/service.json, authenticated with
 * the signed-in account's bearer token. It reads the config and the protected session file, builds
 * the bundle in a uniquely named temp zip, posts it as multipart form data, then tries to delete
 * the temp file. It returns null on success. Otherwise it returns a user-facing message:
 * Portuguese text for sign-in problems, the HTTP status and body for a rejected upload, or the
 * exception message for handled failures.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using AionDPS.Account;

namespace AionDPS.Diagnostics;

public static class DiagnosticUploadClient
{
    public static async Task<string?> SendAsync(CancellationToken token = default)
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "assets", "app", "service.json");
        // account.bin is the session AccountService keeps.
        var sessionPath = AccountService.SessionPath;
        // A missing config or session file is reported as not signed in, before any temp file
        // exists.
        if (!File.Exists(configPath) || !File.Exists(sessionPath))
            return "Entre em sua conta para enviar os registros.";

        var tempZip = Path.Combine(Path.GetTempPath(), $"a2-overlay-diagnostic-{Guid.NewGuid():N}.zip");
        try
        {
            var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var config = JsonSerializer.Deserialize<ServiceConfiguration>(
                await File.ReadAllTextAsync(configPath, token), json);
            var protectedSession = await File.ReadAllBytesAsync(sessionPath, token);
            // Decrypts with the entropy AccountService uses and current-user scope, so another
            // Windows user gets a CryptographicException, which is caught below.
            var sessionBytes = ProtectedData.Unprotect(protectedSession, AccountService.Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<AccountSession>(sessionBytes, json);
            // A missing or relative BaseUrl also gets the expired-session message.
            if (!Uri.TryCreate(config?.BaseUrl, UriKind.Absolute, out var baseUrl) ||
                session is null || session.ExpiresAt <= DateTime.UtcNow)
                return "A sessão expirou. Entre novamente para enviar os registros.";

            DiagnosticBundle.Create(tempZip);
            // A timeout surfaces as TaskCanceledException and is returned as its message.
            using var http = new HttpClient { BaseAddress = baseUrl, Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            await using var file = File.OpenRead(tempZip);
            using var content = new MultipartFormDataContent();
            using var stream = new StreamContent(file);
            stream.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(stream, "bundle", Path.GetFileName(tempZip));
            // The leading slash resolves against the host root, so any path inside BaseUrl is
            // dropped.
            using var response = await http.PostAsync("/api/diagnostics", content, token);
            return response.IsSuccessStatusCode
                ? null
                : $"HTTP {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(token)}";
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException
            or CryptographicException or JsonException)
        {
            return ex.Message;
        }
        finally
        {
            // Only an IOException during cleanup is ignored, so it cannot replace the returned
            // result.
            try
            {
                if (File.Exists(tempZip))
                    File.Delete(tempZip);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// BaseUrl defaults to empty when the JSON omits it, which then fails the absolute-URI check.
    /// </summary>
    private sealed record ServiceConfiguration(string BaseUrl = "");
}
