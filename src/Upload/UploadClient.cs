using System.Text.Json;
using AionDPS.Account;
using AionDPS.Builds;

namespace AionDPS.Upload;

/// <summary>The answer to an upload; a failed one carries the message to show.</summary>
public sealed record UploadResult(bool Success, string? ShareUrl, string? Error)
{
    public static UploadResult Failed(string error) => new(false, null, error);
}

/// <summary>
/// Uploads fights and profiles to the program's web service, with the signed-in session when
/// there is one. Every failure comes back as a failed result, never as an exception.
/// </summary>
public static class UploadClient
{
    /// <summary><paramref name="visibility"/> is "public" for anyone or "private" for the owner only.</summary>
    public static Task<UploadResult> SendAsync(EncounterUploadRequest request, string visibility) =>
        PostAsync("/api/encounters?visibility=" + Uri.EscapeDataString(visibility), request);

    public static Task<UploadResult> SendProfilesAsync(ProfilesUploadRequest request) =>
        PostAsync("/api/profiles", request);

    private static async Task<UploadResult> PostAsync(string path, object request)
    {
        try
        {
            var answer = await AccountService.CallAsync<UploadAnswer>(HttpMethod.Post,
                BuildServices.ServiceBaseUrl() + path, request);
            return new UploadResult(true, answer?.ShareUrl, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException)
        {
            return UploadResult.Failed(ex.Message);
        }
    }

    private sealed record UploadAnswer(string? ShareUrl);
}
